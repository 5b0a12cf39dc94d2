/*
 * Turns the memory counters of a Linux host into four byte-valued series: available memory, total
 * memory, free swap and total swap. The counters come over SSH when a client is given, or from the
 * local file otherwise. GetMetricsCore gets parsed rows from GetMemoryUsage, keeps only the four
 * known categories and scales each from kB to bytes. A read failure is logged and treated as no
 * data, so the result is then an empty dictionary.
 */
using System.Text.Json;
using Agent.Plugins.NodeInfo.Exeptions;
using Agent.Plugins.NodeInfo.Models;
using Agent.Plugins.NodeInfo.Models.Configs;
using Agent.Plugins.NodeInfo.Parsers;
using Agent.Plugins.NodeInfo.ServiceOptions;
using Microsoft.Extensions.Logging;
using Renci.SshNet;

namespace Agent.Plugins.NodeInfo.Services.Implementation.Collectors;

/// <summary>
/// Метрики об использовании памяти
/// </summary>
internal class LinuxMemoryUsageCollector : SystemMetricCollectorBase
{
    private const string GetMemoryUsageRemoteCommand = "cat /proc/meminfo";
    private const string GetMemoryUsageLocalPath = "/proc/meminfo";
    /// <summary>
    /// The meminfo values are in kB, and this factor converts them to bytes.
    /// </summary>
    private const int BytesInKb = 1024;

    private readonly ISystemCommandProvider _commandProvider;

    /// <summary>
    /// Конструктор
    /// </summary>
    public LinuxMemoryUsageCollector(ILogger<LinuxMemoryUsageCollector> logger,
        ISystemCommandProvider commandProvider) : base(logger, "memory")
    {
        _commandProvider = commandProvider;
    }

    /// <inheritdoc />
    protected override async Task<IDictionary<string, IList<MetricItem>>> GetMetricsCore(MetricCollectorOptions options,
        SshClient? client = null)
    {
        Dictionary<string, IList<MetricItem>> metrics = new();

        Logger.LogDebug("Start retrieve {Category} metrics", Category);

        // Without a memory scrape config, or with a config of another type, memory scraping is off
        // and nothing is returned.
        if (options.ScrapeConfig?.ScrapeMemory is not MetricConfigBase config)
            return metrics;

        Logger.LogDebug("Config: {Config}", JsonSerializer.Serialize(config));

        IEnumerable<ProcMemInfoParser.MemoryUsageData> usageData = await GetMemoryUsage(options, client);

        Logger.LogDebug("Raw result for {Category} metrics: {Raw}", Category, JsonSerializer.Serialize(usageData));

        Logger.LogDebug("Parsing result for {Category} metrics", Category);

        // Component labels are added to config.Labels itself, and that dictionary becomes the
        // label set of every item.
        if (!string.IsNullOrEmpty(config.ConfigItemComponent))
        {
            config.Labels.Add("configItemComponent", config.ConfigItemComponent);
        }

        if (!string.IsNullOrEmpty(config.ConfigItemComponentSlot))
        {
            config.Labels.Add("configItemComponentSlot", config.ConfigItemComponentSlot);
        }

        // Each row is checked against all four category names; rows matching none are ignored.
        foreach (var item in usageData)
        {
            // On cancellation the loop stops and the series built so far are returned.
            if (options.CancellationToken.IsCancellationRequested)
                break;
            
            // For example, a MemAvailable row of 8192 gives a value of 8192 × 1024 = 8388608
            // bytes.
            if (item.Category == "MemAvailable")
            {
                // Lists are created on first use, so a category missing from the input leaves its
                // metric name absent from the result.
                if (!metrics.ContainsKey("node_memory_MemAvailable_bytes"))
                {
                    metrics.Add("node_memory_MemAvailable_bytes", new List<MetricItem>());
                }

                // All items point to the same config.Labels instance, so they carry identical
                // labels.
                MetricItem metricItem = new()
                {
                    Labels = config.Labels,
                    Value = item.Value * BytesInKb,
                    DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                };

                metrics["node_memory_MemAvailable_bytes"].Add(metricItem);
            }

            if (item.Category == "MemTotal")
            {
                if (!metrics.ContainsKey("node_memory_MemTotal_bytes"))
                {
                    metrics.Add("node_memory_MemTotal_bytes", new List<MetricItem>());
                }

                MetricItem metricItem = new()
                {
                    Labels = config.Labels,
                    Value = item.Value * BytesInKb,
                    DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                };

                metrics["node_memory_MemTotal_bytes"].Add(metricItem);
            }

            if (item.Category == "SwapFree")
            {
                if (!metrics.ContainsKey("node_memory_SwapFree_bytes"))
                {
                    metrics.Add("node_memory_SwapFree_bytes", new List<MetricItem>());
                }

                MetricItem metricItem = new()
                {
                    Labels = config.Labels,
                    Value = item.Value * BytesInKb,
                    DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                };

                metrics["node_memory_SwapFree_bytes"].Add(metricItem);
            }

            if (item.Category == "SwapTotal")
            {
                if (!metrics.ContainsKey("node_memory_SwapTotal_bytes"))
                {
                    metrics.Add("node_memory_SwapTotal_bytes", new List<MetricItem>());
                }

                MetricItem metricItem = new()
                {
                    Labels = config.Labels,
                    Value = item.Value * BytesInKb,
                    DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                };

                metrics["node_memory_SwapTotal_bytes"].Add(metricItem);
            }
        }

        return metrics;
    }

    /// <summary>
    /// Reads the counters over SSH or from the local file, and returns ProcMemInfoParser output.
    /// Any non-empty error text is raised as an exception, which ends in the catch below.
    /// </summary>
    private async Task<IEnumerable<ProcMemInfoParser.MemoryUsageData>> GetMemoryUsage(MetricCollectorOptions options,
        SshClient? client)
    {
        try
        {
            if (client is not null)
            {
                var usageDataResult = await _commandProvider.ProcessSshCommand(client, GetMemoryUsageRemoteCommand,
                    options.CancellationToken);

                if (!string.IsNullOrEmpty(usageDataResult.Error))
                {
                    throw new SshProcessException(usageDataResult.Error);
                }

                return ProcMemInfoParser.Parse(usageDataResult.Output);
            }

            var localUsageResult =
                await _commandProvider.ProcessReadFile(GetMemoryUsageLocalPath, options.CancellationToken);

            if (!string.IsNullOrEmpty(localUsageResult.Error))
            {
                throw new FileReadProcessException(localUsageResult.Error);
            }

            return ProcMemInfoParser.Parse(localUsageResult.Output);
        }
        catch (Exception ex)
        {
            // The warning is the only trace of a failure; callers just see an empty sequence.
            Logger.LogWarning(ex,
                "{Category} metrics: There was exception while collect metrics. Details: {ErrorMessage}", Category,
                ex.Message);
            return new List<ProcMemInfoParser.MemoryUsageData>();
        }
    }
}
