/*
 * Base class for metric collectors. GetMetrics calls the subclass's GetMetricsCore, adds an
 * instance label to every item, logs the total item count and turns any exception into an empty
 * result. Subclasses pass a category name that appears in every log message.
 */
using Agent.Plugins.NodeInfo.Models;
using Agent.Plugins.NodeInfo.Models.Configs;
using Agent.Plugins.NodeInfo.ServiceOptions;
using Microsoft.Extensions.Logging;
using Renci.SshNet;

namespace Agent.Plugins.NodeInfo.Services;

public abstract class SystemMetricCollectorBase : ISystemMetricCollector
{
    private readonly ILogger<SystemMetricCollectorBase> _logger;
    protected abstract Task<IDictionary<string, IList<MetricItem>>> GetMetricsCore(MetricCollectorOptions options, SshClient? client = null);

    protected ILogger<SystemMetricCollectorBase> Logger => _logger;

    public string Category { get; }

    protected SystemMetricCollectorBase(
        ILogger<SystemMetricCollectorBase> logger, string category)
    {
        Category = category;
        _logger = logger;
    }

    /// <summary>
    /// Exceptions from GetMetricsCore or from label enrichment are logged as warnings and not
    /// rethrown, so a caller receives an empty dictionary either way.
    /// </summary>
    public async Task<IDictionary<string, IList<MetricItem>>> GetMetrics(
        MetricCollectorOptions options, SshClient? client = null)
    {
        try
        {
            var result = await GetMetricsCore(options, client);
            EnrichLabels(options, result);

            // Cancellation only produces a warning, and the partial result is still returned.
            if (options.CancellationToken.IsCancellationRequested)
            {
                _logger.LogWarning("{Category} metrics: Operation GetMetricsCore was cancelled.", Category);
            }

            // The count sums list sizes across all metric names. For example, two services with
            // five states each give 10.
            _logger.LogInformation("{Category} metrics: Collected {MetricsCount} metrics.", Category, result.Values.Sum(x => x.Count));

            return result;
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "{Category} metrics: There was exception while collect metrics. Details: {ErrorMessage}", Category, e.Message);
        }

        return new Dictionary<string, IList<MetricItem>>();
    }

    /// <summary>
    /// Adds the category's configItemComponent and configItemComponentSlot, where set, to its labels.
    /// </summary>
    protected void AddConfigLabels(MetricConfigBase config)
    {
        // Dictionary.Add throws if the key already exists, for example when this method is called
        // twice with the same config object.
        if (!string.IsNullOrEmpty(config.ConfigItemComponent))
        {
            config.Labels.Add("configItemComponent", config.ConfigItemComponent);
        }

        if (!string.IsNullOrEmpty(config.ConfigItemComponentSlot))
        {
            config.Labels.Add("configItemComponentSlot", config.ConfigItemComponentSlot);
        }
    }

    /// <summary>
    /// TryAdd keeps any instance label that the subclass has already set. Every item under every
    /// metric name receives the host name otherwise.
    /// </summary>
    private static void EnrichLabels(MetricCollectorOptions options, IDictionary<string, IList<MetricItem>> metrics)
    {
        Dictionary<string, string> labels = new()
        {
            ["instance"] = options.DnsHostName
        };

        foreach (var key in metrics.Keys)
        {
            foreach (var pair in labels)
            {
                foreach (var metric in metrics[key])
                {
                    metric.Labels.TryAdd(pair.Key, pair.Value);
                }
            }
        }
    }
}
