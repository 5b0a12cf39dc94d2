using System.Collections.Generic;

namespace Agent.Plugins.NodeInfo.Models.Configs;

/// <summary>
/// Base configuration for scrape category.
/// </summary>
public class MetricConfigBase
{
    /// <summary>
    /// Should metrics scrapped.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Shared labels for metrics.
    /// </summary>
    public Dictionary<string, string> Labels { get; set; } = new();

    /// <summary>
    /// Component of MetricConfigItem if exists.
    /// </summary>
    public string? ConfigItemComponent { get; set; }

    /// <summary>
    /// Component slot of MetricConfigItem if exists.
    /// </summary>
    public string? ConfigItemComponentSlot { get; set; }
}
