using Newtonsoft.Json;

namespace Agent.Plugins.NodeInfo.Models.Configs;

/// <summary>
/// Disk metrics scrape configuration.
/// </summary>
public class DiskMetricConfig : MetricConfigBase
{
    /// <summary>
    /// Disk names, that should be included.
    /// </summary>
    [JsonProperty("nameIncludeRegex")]
    public string NameMatchRegex { get; set; } = ".*";

    /// <summary>
    /// Disk names, that should be excluded.
    /// </summary>
    [JsonProperty("nameExcludeRegex")]
    public string NameMismatchRegex { get; set; } = string.Empty;
}
