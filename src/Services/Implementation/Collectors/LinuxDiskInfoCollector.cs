/*
 * Reads /proc/diskstats once per scrape, locally or over SSH, and turns each device that passes
 * the name regexes into eleven metrics labelled with the device and the config's labels. Sector
 * counts become bytes, millisecond times become seconds, and the in-flight count is passed on
 * unchanged. Each metric name maps to a list with one item per kept device, in the order the
 * parser returns the devices. A missing ScrapeDisk config returns an empty dictionary without
 * reading the file.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Agent.Plugins.NodeInfo.Models;
using Agent.Plugins.NodeInfo.Parsers;
using Agent.Plugins.NodeInfo.ServiceOptions;
using Microsoft.Extensions.Logging;
using Renci.SshNet;

namespace Agent.Plugins.NodeInfo.Services.Implementation.Collectors;

/// <summary>
/// Метрики о дисках
/// </summary>
internal class LinuxDiskInfoCollector : SystemMetricCollectorBase
{
    private const string GetDiskStatsPath = "/proc/diskstats";
    /// <summary>
    /// Sectors are counted in 512-byte units: 2048 sectors read gives a node_disk_read_bytes_total
    /// of 1048576.
    /// </summary>
    private const double BytesInSector = 512;
    /// <summary>
    /// Times are divided by this to give seconds: a ReadTime of 1500 gives 1.5.
    /// </summary>
    private const double MillisecondsInSecond = 1000;

    private readonly IProcReadService _procReadService;

    /// <summary>
    /// Конструктор
    /// </summary>
    public LinuxDiskInfoCollector(ILogger<LinuxDiskInfoCollector> logger,
        IProcReadService procReadService) : base(logger, "disk")
    {
        _procReadService = procReadService;
    }

    /// <inheritdoc />
    protected override async Task<IDictionary<string, IList<MetricItem>>> GetMetricsCore(MetricCollectorOptions options,
        SshClient? client = null)
    {
        Dictionary<string, IList<MetricItem>> metrics = new();

        Logger.LogDebug("Start retrieve {Category} metrics", Category);

        var config = options.ScrapeConfig?.ScrapeDisk;
        if (config == null)
            return metrics;

        Logger.LogDebug("Config: {Config}", JsonSerializer.Serialize(config));

        // A failed read throws: SystemMetricCollectorBase.GetMetrics logs it and returns no metrics.
        var disks = ProcDiskStatsParser.Parse(await _procReadService.GetRawFileContent(GetDiskStatsPath, options.CancellationToken, client)).ToList();

        Logger.LogDebug("Raw result for {Category} metrics: {Raw}", Category, JsonSerializer.Serialize(disks));

        Logger.LogDebug("Parsing result for {Category} metrics", Category);

        AddConfigLabels(config);

        foreach (var disk in disks)
        {
            if (options.CancellationToken.IsCancellationRequested)
                break;

            // A device is kept only when NameMatchRegex is non-blank and matches, and
            // NameMismatchRegex is blank or does not match; a blank NameMatchRegex keeps no
            // device, and a NameMismatchRegex of .* drops every device.
            var isMatch = !string.IsNullOrWhiteSpace(config.NameMatchRegex) &&
                          Regex.IsMatch(disk.DeviceName, config.NameMatchRegex);
            var isMismatch = !string.IsNullOrWhiteSpace(config.NameMismatchRegex) &&
                             Regex.IsMatch(disk.DeviceName, config.NameMismatchRegex);
            if (!isMatch || isMismatch)
                continue;

            // This one dictionary is shared by all eleven items of the device, so a change to one
            // item's labels shows up on the other ten.
            var labels = new Dictionary<string, string>
            {
                { "device", disk.DeviceName }
            };

            foreach (var label in config.Labels)
            {
                // TryAdd keeps the device label when a config label has the same key.
                labels.TryAdd(label.Key, label.Value);
            }

            (string Name, double Value)[] counters =
            [
                ("node_disk_reads_completed_total", disk.ReadsCompleted),
                ("node_disk_reads_merged_total", disk.ReadsMerged),
                ("node_disk_read_bytes_total", disk.SectorsRead * BytesInSector),
                ("node_disk_read_time_seconds_total", disk.ReadTime / MillisecondsInSecond),
                ("node_disk_writes_completed_total", disk.WritesCompleted),
                ("node_disk_writes_merged_total", disk.WritesMerged),
                ("node_disk_written_bytes_total", disk.SectorsWritten * BytesInSector),
                ("node_disk_write_time_seconds_total", disk.WriteTime / MillisecondsInSecond),
                ("node_disk_io_now", disk.IosInProgress),
                ("node_disk_io_time_seconds_total", disk.IoTime / MillisecondsInSecond),
                ("node_disk_io_time_weighted_seconds_total", disk.WeightedIoTime / MillisecondsInSecond)
            ];

            foreach (var (name, value) in counters)
            {
                // Lists are created on first use, so a scrape that keeps no device returns an
                // empty dictionary.
                if (!metrics.ContainsKey(name))
                {
                    metrics.Add(name, new List<MetricItem>());
                }

                metrics[name].Add(new MetricItem
                {
                    Labels = labels,
                    Value = value,
                    DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                });
            }
        }

        return metrics;
    }
}
