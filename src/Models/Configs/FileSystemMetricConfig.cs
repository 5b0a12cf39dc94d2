using Newtonsoft.Json;

namespace Agent.Plugins.NodeInfo.Models.Configs;

/// <summary>
/// File system metrics scrape configuration.
/// </summary>
public class FileSystemMetricConfig : MetricConfigBase
{
    /// <summary>
    /// File system names, that should be included.
    /// </summary>
    [JsonProperty("nameIncludeRegex")]
    public string NameMatchRegex { get; set; } = ".*";

    /// <summary>
    /// File system names, that should be excluded.
    /// </summary>
    [JsonProperty("nameExcludeRegex")]
    public string NameMismatchRegex { get; set; } = string.Empty;

    /// <summary>
    /// File system types, that should be included.
    /// </summary>
    [JsonProperty("typeIncludeRegex")]
    public string TypeMatchRegex { get; set; } = ".*";

    /// <summary>
    /// File system types, that should be excluded.
    /// </summary>
    [JsonProperty("typeExcludeRegex")]
    public string TypeMismatchRegex { get; set; } = string.Empty;
}
