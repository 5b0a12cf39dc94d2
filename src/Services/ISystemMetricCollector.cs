using Agent.Plugins.NodeInfo.Models;
using Agent.Plugins.NodeInfo.ServiceOptions;
using Renci.SshNet;

namespace Agent.Plugins.NodeInfo.Services;

/// <summary>
/// Collects the metrics of one category.
/// </summary>
public interface ISystemMetricCollector
{
    /// <summary>
    /// Metrics category, such as cpu or memory.
    /// </summary>
    string Category { get; }

    /// <summary>
    /// Collects metrics on this machine, or on the machine behind <paramref name="client" />.
    /// </summary>
    Task<IDictionary<string, IList<MetricItem>>> GetMetrics(MetricCollectorOptions options, SshClient? client = null);
}
