/*
 * Prepares scrape options for a task and turns collected metrics into text lines in the exposition
 * format. ConfigureScrapeMetricsByTaskParameters fetches the host name and fills in a default
 * scrape config when the task has none. GetMetricsCollectors narrows the injected collectors to
 * the requested categories. BuildMetricString renders each metric item as one line with its own
 * labels, the task's labels and an optional configItemId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Agent.Plugins.NodeInfo.Models;
using Agent.Plugins.NodeInfo.Models.Configs;
using Agent.Plugins.NodeInfo.ServiceOptions;
using Microsoft.Extensions.Logging;
using Renci.SshNet;

namespace Agent.Plugins.NodeInfo.Services.Implementation;

internal class MetricsService : IMetricsService
{
    private readonly IEnumerable<ISystemMetricCollector> _collectors;
    private readonly IHostNameProvider _hostNameProvider;

    public MetricsService(
        IEnumerable<ISystemMetricCollector> collectors,
        IHostNameProvider hostNameProvider,
        ILogger<MetricsService> logger)
    {
        _collectors = collectors;
        _hostNameProvider = hostNameProvider;
    }

    /// <summary>
    /// Mutates the passed TaskParameters: a missing ScrapeConfig is replaced by one enabling CPU,
    /// memory, network, disk, file system and OS info, leaving processes and services unset. The
    /// returned options then share that same config object.
    /// </summary>
    public async Task<MetricCollectorOptions> ConfigureScrapeMetricsByTaskParameters(
        TaskParameters taskParameters,
        CancellationToken cancellationToken,
        SshClient client = null)
    {
        var options = new MetricCollectorOptions
        {
            DnsHostName = await _hostNameProvider.Get(cancellationToken, client),
            ScrapeConfig = new ScrapeConfigWithCategories(),
            CancellationToken = cancellationToken
        };

        if (taskParameters.ScrapeConfig == null)
        {
            taskParameters.ScrapeConfig = new ScrapeConfigWithCategories()
            {
                ScrapeCpu = new MetricConfigBase(),
                ScrapeMemory = new MetricConfigBase(),
                ScrapeNetwork = new NetworkMetricConfig(),
                ScrapeDisk = new DiskMetricConfig(),
                ScrapeFileSystem = new FileSystemMetricConfig(),
                ScrapeOsInfo = new MetricConfigBase()
            };
        }

        options.ScrapeConfig = taskParameters.ScrapeConfig;

        return options;
    }

    public List<ISystemMetricCollector> GetMetricsCollectors(IEnumerable<string> metricCategories)
    {
        // Null or empty categories yield null rather than an empty list, so callers must handle
        // null; a category that no collector reports simply matches nothing.
        if (metricCategories == null || !metricCategories.Any())
        {
            return null;
        }

        return _collectors.Where(x => metricCategories.Contains(x.Category)).ToList();
    }

    public List<string> BuildMetricString(
        IDictionary<string, IList<MetricItem>> metrics,
        TaskParameters taskParameters)
    {
        var metricStrings = new List<string>();

        foreach (var metric in metrics)
        {
            foreach (var metricItem in metric.Value)
            {
                // Each line has the shape name{k="v", ...} value timestamp followed by a newline;
                // e.g. key cpu, label core=0, ConfigItemId 7, value 0.5 and time 1000 give
                // cpu{core="0", configItemId="7"} 0.5 1000.
                var labels = new StringBuilder();
                labels.Append(metric.Key);
                labels.Append("{");

                foreach (var labelItem in metricItem.Labels)
                {
                    labels.Append($"{labelItem.Key}=\"{EscapeLabelValue(labelItem.Value)}\"");
                    labels.Append(", ");
                }

                foreach (var labelItem in taskParameters.Labels)
                {
                    labels.Append($"{labelItem.Key}=\"{EscapeLabelValue(labelItem.Value)}\"");
                    labels.Append(", ");
                }

                if (taskParameters.ConfigItemId.HasValue)
                {
                    labels.Append($"configItemId=\"{taskParameters.ConfigItemId.ToString()}\"");
                    labels.Append(", ");
                }

                // Drops the trailing ", " after the last label, since every label appends one.
                labels.Remove(labels.Length - 2, 2);

                labels.Append("}");

                labels.AppendLine($" {metricItem.Value} {metricItem.DateTimeUnixMilliseconds}");

                metricStrings.Add(labels.ToString());
            }
        }

        return metricStrings;
    }

    /// <summary>
    /// Escapes a label value as the text exposition format asks: backslash, double quote and line feed.
    /// </summary>
    private static string? EscapeLabelValue(string? value)
    {
        return value?.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n");
    }
}
