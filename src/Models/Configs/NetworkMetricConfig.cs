using Newtonsoft.Json;

namespace Agent.Plugins.NodeInfo.Models.Configs;

/// <summary>
/// Network metrics scrape configuration.
/// </summary>
public class NetworkMetricConfig : MetricConfigBase
{
    /// <summary>
    /// Network names, that should be included.
    /// </summary>
    [JsonProperty("nameIncludeRegex")]
    public string NameMatchRegex { get; set; } = ".*";

    /// <summary>
    /// Network names, that should be excluded.
    /// </summary>
    [JsonProperty("nameExcludeRegex")]
    public string NameMismatchRegex { get; set; } = string.Empty;
}
