using Agent.Plugins.NodeInfo.Models;
using Agent.Plugins.NodeInfo.ServiceOptions;
using Renci.SshNet;

namespace Agent.Plugins.NodeInfo.Services;

/// <summary>
/// Prepares a scrape, picks its collectors and formats their metrics.
/// </summary>
public interface IMetricsService
{
    /// <summary>
    /// Builds collector options from the task parameters.
    /// </summary>
    Task<MetricCollectorOptions> ConfigureScrapeMetricsByTaskParameters(TaskParameters taskParameters, CancellationToken cancellationToken, SshClient? client = null);

    /// <summary>
    /// Gets the collectors of <paramref name="metricCategories" />.
    /// </summary>
    List<ISystemMetricCollector>? GetMetricsCollectors(IEnumerable<string> metricCategories);

    /// <summary>
    /// Formats metrics as text lines with the task's labels.
    /// </summary>
    List<string> BuildMetricString(IDictionary<string, IList<MetricItem>> metrics, TaskParameters taskParameters);
}
