/*
 * Reads /proc/stat once per scrape, on this machine or over SSH when a client is given, and turns
 * each per-CPU mode column into one node_cpu_seconds_total item labelled cpu and mode. Within each
 * CPU the items follow ProcStatParser.Modes order, and each item also carries the config's labels.
 * A missing ScrapeCpu config returns an empty dictionary without reading the file.
 */
using System.Text.Json;
using Agent.Plugins.NodeInfo.Models;
using Agent.Plugins.NodeInfo.Parsers;
using Agent.Plugins.NodeInfo.ServiceOptions;
using Microsoft.Extensions.Logging;
using Renci.SshNet;

namespace Agent.Plugins.NodeInfo.Services.Implementation.Collectors;

/// <summary>
/// Метрики об использовании процессора
/// </summary>
internal class LinuxCpuUsageCollector : SystemMetricCollectorBase
{
    private const string GetCpuUsagePath = "/proc/stat";
    /// <summary>
    /// Ticks per second used to turn /proc/stat ticks into seconds: 12345 ticks / 100 gives 123.45.
    /// </summary>
    private const double UserHz = 100;

    private readonly IProcReadService _procReadService;

    /// <summary>
    /// Конструктор
    /// </summary>
    public LinuxCpuUsageCollector(ILogger<LinuxCpuUsageCollector> logger,
        IProcReadService procReadService) : base(logger, "cpu")
    {
        _procReadService = procReadService;
    }

    /// <inheritdoc />
    protected override async Task<IDictionary<string, IList<MetricItem>>> GetMetricsCore(MetricCollectorOptions options,
        SshClient? client = null)
    {
        Dictionary<string, IList<MetricItem>> metrics = new();

        Logger.LogDebug("Start retrieve {Category} metrics", Category);

        var config = options.ScrapeConfig?.ScrapeCpu;
        if (config == null)
            return metrics;

        Logger.LogDebug("Config: {Config}", JsonSerializer.Serialize(config));

        // A failed read throws: SystemMetricCollectorBase.GetMetrics logs it and returns no metrics.
        var cpuTimes = ProcStatParser.Parse(await _procReadService.GetRawFileContent(GetCpuUsagePath, options.CancellationToken, client));

        Logger.LogDebug("Raw result for {Category} metrics: {Raw}", Category, JsonSerializer.Serialize(cpuTimes));

        Logger.LogDebug("Parsing result for {Category} metrics", Category);

        AddConfigLabels(config);

        foreach (var cpuTime in cpuTimes)
        {
            // On cancellation the loop stops, and the items built so far are still returned.
            if (options.CancellationToken.IsCancellationRequested)
                break;

            MetricItem metricItem = new()
            {
                Labels = new Dictionary<string, string>
                {
                    ["cpu"] = cpuTime.Cpu,
                    ["mode"] = cpuTime.Mode
                },
                Value = cpuTime.Ticks / UserHz,
                DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
            };

            foreach (var label in config.Labels)
            {
                // TryAdd keeps the cpu and mode labels when a config label has the same key.
                metricItem.Labels.TryAdd(label.Key, label.Value);
            }

            // The list is created with the first item, so when no per-CPU line is parsed the
            // result has no key at all.
            if (!metrics.ContainsKey("node_cpu_seconds_total"))
            {
                metrics.Add("node_cpu_seconds_total", new List<MetricItem>());
            }

            metrics["node_cpu_seconds_total"].Add(metricItem);
        }

        return metrics;
    }
}
