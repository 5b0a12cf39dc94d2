/*
 * Runs one metrics collection for the node the agent runs on. Task variables are converted to
 * TaskParameters and validated, the run gets a fresh sync id, and a token joins the caller's
 * cancellation with the scrape timeout. The metrics service builds collector options and picks
 * collectors for the requested categories. Each collector's metrics become strings under a single
 * "metrics" key. Where the remote variant passes an SSH client, this one passes null.
 */
using Agent.Plugins.NodeInfo.Helpers;
using Agent.Plugins.NodeInfo.ServiceOptions;
using Agent.Plugins.NodeInfo.Services;
using Microsoft.Extensions.Logging;
using Monq.Plugins.Abstractions;
using Monq.Plugins.Abstractions.Extensions;

namespace Agent.Plugins.NodeInfo;

/// <summary>
/// Стратегия плагина NodeInfo
/// </summary>
public sealed class PluginTaskStrategyLocalNodeInfo : IPluginTaskStrategy
{
    private readonly IMetricsService _metricsService;
    private readonly ILogger<PluginTaskStrategyLocalNodeInfo> _logger;
    private readonly ITaskParametersValidationService _taskParametersValidation;

    /// <summary>
    /// Стратегия плагина NodeInfo
    /// </summary>
    public PluginTaskStrategyLocalNodeInfo(IMetricsService metricsService,
                                           ILogger<PluginTaskStrategyLocalNodeInfo> logger,
                                           ITaskParametersValidationService taskParametersValidation)
    {
        _metricsService = metricsService;
        _logger = logger;
        _taskParametersValidation = taskParametersValidation;
    }

    /// <summary>
    /// Метод вызывается при запуске задачи через команду nodeInfoLocal
    /// </summary>
    /// <param name="variables">Переменные плагина</param>
    /// <param name="securedVariables">Защищенные переменные</param>
    /// <param name="cancellationToken">Токен отмены</param>
    public async Task<IDictionary<string, object>> Run(IDictionary<string, object> variables, IEnumerable<string> securedVariables, CancellationToken cancellationToken)
    {
        var taskParameters = variables.ToObject<Models.TaskParameters>();
        // Validation gets both the converted object and the raw variables, and runs before any
        // converted field is read.
        _taskParametersValidation.ValidateConvertaionToTaskParameters(taskParameters, variables);
        // A new id for each run, so metric strings from separate runs can be told apart.
        taskParameters.SyncUuid = Guid.NewGuid();

        var cancellationTokenWithTimeout = MetricsHelper.GetCancellationTokenWithScapeTimeout(taskParameters.ScrapeTimeout, cancellationToken);
        // The same token is stored on the parameters, so code that gets only taskParameters sees
        // the same timeout-bound cancellation.
        taskParameters.CancellationToken = cancellationTokenWithTimeout;

        var collectorOptions = await _metricsService.ConfigureScrapeMetricsByTaskParameters(taskParameters, cancellationTokenWithTimeout, null);
        // The scrape config is checked only after the metrics service has built the collector
        // options that hold it.
        _taskParametersValidation.ValidateScrapeConfig(collectorOptions.ScrapeConfig);

        var metricCategories = MetricsHelper.GetMetricCategories(taskParameters);
        _logger.LogDebug("Get metrics categories: {MetricCategories}", string.Join(", ", metricCategories));

        // The key is created up front, so the result contains "metrics" even when no collectors
        // match or the loop stops at once.
        var parsedMetrics = new Dictionary<string, List<string>> { { "metrics", new List<string>() } };
        var metricsCollectors = _metricsService.GetMetricsCollectors(metricCategories);
        if (metricsCollectors == null || !metricsCollectors.Any())
            return MetricsHelper.GetFormattedDictionary(parsedMetrics);

        foreach (var metricsCollector in metricsCollectors)
        {
            // This check runs only between collectors. It does not stop a collector that has
            // already started, and metrics gathered before cancellation are still returned.
            if (cancellationTokenWithTimeout.IsCancellationRequested)
                break;

            var metrics = await metricsCollector.GetMetrics(collectorOptions, null);
            parsedMetrics["metrics"].AddRange(_metricsService.BuildMetricString(metrics, taskParameters));
        }

        // Sums the sizes of all lists. With the one key, this is the number of metric strings.
        _logger.LogInformation("Metrics count: {Count}", parsedMetrics.Values.Sum(x => x.Count));

        return MetricsHelper.GetFormattedDictionary(parsedMetrics);
    }
}
