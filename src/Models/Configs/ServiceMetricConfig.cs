using Newtonsoft.Json;

namespace Agent.Plugins.NodeInfo.Models.Configs;

/// <summary>
/// Process or systemd services metrics scrape configuration.
/// </summary>
public class ServiceMetricConfig : MetricConfigBase
{
    /// <summary>
    /// Service names, that should be included.
    /// </summary>
    [JsonProperty("nameIncludeRegex")]
    public string NameMatchRegex { get; set; } = ".*";

    /// <summary>
    /// Service names, that should be excluded.
    /// </summary>
    [JsonProperty("nameExcludeRegex")]
    public string NameMismatchRegex { get; set; } = string.Empty;
}
