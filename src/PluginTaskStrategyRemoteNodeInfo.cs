/*
 * Collects node metrics from a remote host over SSH. Parameter conversion, validation, sync id and
 * timeout token match the local strategy. The SSH settings are then validated, and connection info
 * is built with private-key authentication tried first and password authentication as the
 * fallback. A single SshClient is shared by the option-configuring step and by every collector.
 * The client is disposed when Run returns. Each collector's output becomes metric strings under
 * one "metrics" key.
 */
using Agent.Plugins.NodeInfo.Helpers;
using Agent.Plugins.NodeInfo.Models;
using Agent.Plugins.NodeInfo.ServiceOptions;
using Agent.Plugins.NodeInfo.Services;
using Microsoft.Extensions.Logging;
using Monq.Plugins.Abstractions;
using Monq.Plugins.Abstractions.Extensions;
using Renci.SshNet;

namespace Agent.Plugins.NodeInfo;

/// <summary>
/// Стратегия плагина NodeInfo
/// </summary>
public sealed class PluginTaskStrategyRemoteNodeInfo : IPluginTaskStrategy
{
    private readonly IMetricsService _metricsService;
    private readonly ILogger<PluginTaskStrategyRemoteNodeInfo> _logger;
    private readonly ITaskParametersValidationService _taskParametersValidation;

    /// <summary>
    /// Стратегия плагина NodeInfo
    /// </summary>
    public PluginTaskStrategyRemoteNodeInfo(IMetricsService metricsService,
                                           ILogger<PluginTaskStrategyRemoteNodeInfo> logger,
                                           ITaskParametersValidationService taskParametersValidation)
    {
        _metricsService = metricsService;
        _logger = logger;
        _taskParametersValidation = taskParametersValidation;
    }

    /// <summary>
    /// Метод вызывается при запуске задачи через команду nodeInfoRemote
    /// </summary>
    /// <param name="variables">Переменные плагина</param>
    /// <param name="securedVariables">Защищенные переменные</param>
    /// <param name="cancellationToken">Токен отмены</param>
    public async Task<IDictionary<string, object>> Run(IDictionary<string, object> variables, IEnumerable<string> securedVariables, CancellationToken cancellationToken)
    {
        var taskParameters = variables.ToObject<TaskParameters>();
        _taskParametersValidation.ValidateConvertaionToTaskParameters(taskParameters, variables);

        // A new id for each run, so metric strings from separate runs can be told apart.
        taskParameters.SyncUuid = Guid.NewGuid();

        var cancellationTokenWithTimeout = MetricsHelper.GetCancellationTokenWithScapeTimeout(taskParameters.ScrapeTimeout, cancellationToken);
        // Stored on the parameters as well, so code that gets only taskParameters sees the same
        // timeout-bound token.
        taskParameters.CancellationToken = cancellationTokenWithTimeout;

        _logger.LogDebug("Create connection.");
        // The SSH settings are validated before the authentication helpers below read them.
        _taskParametersValidation.ValidateSshConfig(taskParameters.SshConfig);

        PasswordAuthenticationMethod? passwordAuthMethod = null;
        // Private-key authentication wins. The password method is built only when the key helper
        // returns null, so at most one of the two is set.
        var privateAuthMethod = SshConnectionHelper.GetAuthMethodByPrivateKey(taskParameters.SshConfig);
        if (privateAuthMethod is null)
            passwordAuthMethod = SshConnectionHelper.GetAuthMethodByUserPassword(taskParameters.SshConfig);
        // The port defaults to 22, the standard SSH port, when none is given. The cast to
        // AuthenticationMethod lets the ?? operator choose between the two method types.
        var connectionInfo = new ConnectionInfo(taskParameters.SshConfig?.Host, taskParameters.SshConfig?.Port ?? 22, taskParameters.SshConfig?.Username, (AuthenticationMethod?)privateAuthMethod ?? passwordAuthMethod);
        // The using declaration disposes the client however Run exits, including the early return
        // and exceptions. Nothing may keep using the client after Run returns.
        using var client = new SshClient(connectionInfo);

        // The same client object is passed here and to each collector below, so the whole run goes
        // through one SSH client.
        var collectorOptions = await _metricsService.ConfigureScrapeMetricsByTaskParameters(taskParameters, cancellationTokenWithTimeout, client);
        // The scrape config is checked only after the metrics service has built the options that
        // hold it.
        _taskParametersValidation.ValidateScrapeConfig(collectorOptions.ScrapeConfig);

        var metricCategories = MetricsHelper.GetMetricCategories(taskParameters);
        _logger.LogDebug("Get metrics categories: {MetricCategories}", string.Join(", ", metricCategories));

        // Created up front, so the result always has the "metrics" key, even when it is empty.
        var parsedMetrics = new Dictionary<string, List<string>> { { "metrics", new List<string>() } };
        var metricsCollectors = _metricsService.GetMetricsCollectors(metricCategories);
        if (metricsCollectors == null || !metricsCollectors.Any())
            return MetricsHelper.GetFormattedDictionary(parsedMetrics);

        foreach (var metricsCollector in metricsCollectors)
        {
            // This check runs only between collectors. It does not interrupt a collector that has
            // started, and metrics collected so far are still returned.
            if (cancellationTokenWithTimeout.IsCancellationRequested)
                break;

            var metrics = await metricsCollector.GetMetrics(collectorOptions, client);
            parsedMetrics["metrics"].AddRange(_metricsService.BuildMetricString(metrics, taskParameters));
        }

        // Sums all list sizes. With the single key, this is the number of metric strings.
        _logger.LogInformation("Metrics count: {Count}", parsedMetrics.Values.Sum(x => x.Count));

        return MetricsHelper.GetFormattedDictionary(parsedMetrics);
    }
}
