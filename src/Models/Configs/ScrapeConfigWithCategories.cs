namespace Agent.Plugins.NodeInfo.Models.Configs;

/// <summary>
/// Metric configuration for each metric category.
/// </summary>
public class ScrapeConfigWithCategories
{
    /// <summary>
    /// CPU metrics configuration.
    /// </summary>
    public MetricConfigBase? ScrapeCpu { get; set; }

    /// <summary>
    /// Memory metrics configuration.
    /// </summary>
    public MetricConfigBase? ScrapeMemory { get; set; }

    /// <summary>
    /// Operation system metrics configuration.
    /// </summary>
    public MetricConfigBase? ScrapeOsInfo { get; set; }

    /// <summary>
    /// Network metrics configuration.
    /// </summary>
    public NetworkMetricConfig? ScrapeNetwork { get; set; }

    /// <summary>
    /// File system metrics configuration.
    /// </summary>
    public FileSystemMetricConfig? ScrapeFileSystem { get; set; }

    /// <summary>
    /// Disk metrics configuration.
    /// </summary>
    public DiskMetricConfig? ScrapeDisk { get; set; }

    /// <summary>
    /// Systemd service states configuration.
    /// </summary>
    public ServiceMetricConfig? ScrapeServices { get; set; }

    /// <summary>
    /// Processes metrics configuration.
    /// </summary>
    public ProcessesMetricConfig? ScrapeProcesses { get; set; }
}
