/*
 * Holds one sampled value, its time in Unix milliseconds and a label map that starts empty, so
 * labels can be added without a null check.
 */
using System.Collections.Generic;

namespace Agent.Plugins.NodeInfo.Models;

/// <summary>
/// The object contains the specified metric information and the results of its calculation.
/// </summary>
public class MetricItem
{
    public double Value { get; set; }

    public long DateTimeUnixMilliseconds { get; set; }

    public Dictionary<string, string> Labels { get; set; } = new();
}
