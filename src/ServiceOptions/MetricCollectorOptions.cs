/*
 * Carries the per-run inputs for a collector: the scrape config, the host name used for the
 * instance label, a timestamp and a cancellation token.
 */
using Agent.Plugins.NodeInfo.Models.Configs;
using System.Threading;

namespace Agent.Plugins.NodeInfo.ServiceOptions;

public class MetricCollectorOptions
{
    public ScrapeConfigWithCategories? ScrapeConfig { get; set; } = null;
    public string DnsHostName { get; set; } = string.Empty;
    /// <summary>
    /// The default timestamp is taken when the options object is created, not when metrics are
    /// read.
    /// </summary>
    public long DateTimeUnixMilliseconds { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public CancellationToken CancellationToken { get; set; } = CancellationToken.None;
}
