/*
 * Lists the processes to scrape; with none configured, Configs is an empty array, not null. Each
 * ProcessConfig defaults to user "all" and type "total", and its regex is read from the JSON key
 * cmdLine.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Agent.Plugins.NodeInfo.Models.Configs;

/// <summary>
/// Processes metrics scrape configuration.
/// </summary>
public class ProcessesMetricConfig : MetricConfigBase
{
    public IEnumerable<ProcessConfig> Configs { get; set; } = Array.Empty<ProcessConfig>();
}

public class ProcessConfig
{
    public string Name { get; set; } = string.Empty;

    public string User { get; set; } = "all";

    public string Type { get; set; } = "total";

    [JsonProperty("cmdLine")]
    public string CommandLineMatchRegex { get; set; } = string.Empty;
}
