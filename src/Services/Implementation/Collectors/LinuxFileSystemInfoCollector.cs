/*
 * Builds filesystem metrics for a Linux host from three sources: inode counts, the mount table and
 * block usage. The source is the host reached over SSH when a client is given, or the local
 * machine otherwise. GetMetricsCore runs GetInodes, GetMounts and GetDrives one after another,
 * then walks the drive list. It joins each drive to its mount and inode rows by mount point,
 * filters them with the configured regexes, and emits byte, read-only and inode series keyed by
 * metric name. Any source that fails is logged and treated as empty, so drives it would have
 * matched produce nothing.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Agent.Plugins.NodeInfo.Exeptions;
using Agent.Plugins.NodeInfo.Models;
using Agent.Plugins.NodeInfo.Models.Configs;
using Agent.Plugins.NodeInfo.Parsers;
using Agent.Plugins.NodeInfo.ServiceOptions;
using Microsoft.Extensions.Logging;
using Renci.SshNet;

namespace Agent.Plugins.NodeInfo.Services.Implementation.Collectors;

/// <summary>
/// Метрики об файловой системе
/// </summary>
internal class LinuxFileSystemInfoCollector : SystemMetricCollectorBase
{
    /// <summary>
    /// Remote hosts get the mount table through a shell command, while local runs read the same
    /// file directly through ProcessReadFile.
    /// </summary>
    private const string GetMountsRemoteCommand = "cat /proc/mounts";
    private const string GetMountsLocalPath = "/proc/mounts";
    /// <summary>
    /// -i reports inodes instead of blocks, -P forces the one-line-per-filesystem POSIX layout the
    /// parsers expect, and -k reports sizes in 1024-byte units.
    /// </summary>
    private const string GetFilesInfoCommand = "df -i -Pk";
    private const string GetDriveInfoCommand = "df -Pk";

    private readonly ISystemCommandProvider _commandProvider;

    /// <summary>
    /// Конструктор
    /// </summary>
    public LinuxFileSystemInfoCollector(ILogger<LinuxFileSystemInfoCollector> logger, ISystemCommandProvider commandProvider) : base(logger, "fs")
    {
        _commandProvider = commandProvider;
    }

    /// <inheritdoc />
    protected override async Task<IDictionary<string, IList<MetricItem>>> GetMetricsCore(MetricCollectorOptions options,
        SshClient? client = null)
    {
        Dictionary<string, IList<MetricItem>> metrics = new();

        Logger.LogDebug("Start retrieve {Category} metrics", Category);

        // A missing scrape config, or one that is not a FileSystemMetricConfig, means filesystem
        // scraping is off and an empty result is returned.
        if (options.ScrapeConfig?.ScrapeFileSystem is not FileSystemMetricConfig config)
            return metrics;

        Logger.LogDebug("Config: {Config}", JsonSerializer.Serialize(config));

        // The three reads are awaited in sequence; each returns an empty list instead of throwing,
        // so the join below just finds no matches when a read fails.
        var inodes = await GetInodes(options, client);
        var mounts = await GetMounts(options, client);
        var drives = await GetDrives(options, client);

        Logger.LogDebug("Raw result for {Category} metrics: {Raw}", Category, JsonSerializer.Serialize(drives));

        Logger.LogDebug("Parsing result for {Category} metrics", Category);

        // Component labels are written into config.Labels itself, so the merge loop below carries
        // them onto every series.
        if (!string.IsNullOrEmpty(config.ConfigItemComponent))
        {
            config.Labels.Add("configItemComponent", config.ConfigItemComponent);
        }

        if (!string.IsNullOrEmpty(config.ConfigItemComponentSlot))
        {
            config.Labels.Add("configItemComponentSlot", config.ConfigItemComponentSlot);
        }

        foreach (var drive in drives)
        {
            // Cancellation stops the loop early and returns whatever series were already built.
            if (options.CancellationToken.IsCancellationRequested)
                break;
            
            // A drive is reported only when the mount table and the inode listing both contain its
            // mount point; if several rows share a mount point, the first one is used.
            if (mounts.Any(x => x.MountPoint == drive.MountedOn) &&
                inodes.Any(x => x.MountedOn == drive.MountedOn))
            {
                var mount = mounts.FirstOrDefault(x => x.MountPoint == drive.MountedOn);
                var inode = inodes.FirstOrDefault(x => x.MountedOn == drive.MountedOn);

                // Each flag is false when its regex is blank, so both match patterns must be set
                // and must hit. For example, device /dev/sda1 with type ext4, NameMatchRegex
                // ^/dev/ and TypeMatchRegex ext4|xfs passes, unless a mismatch regex also matches.
                var isNameMatch = !string.IsNullOrWhiteSpace(config.NameMatchRegex) &&
                                  Regex.IsMatch(mount.Device, config.NameMatchRegex);
                var isNameMismatch = !string.IsNullOrWhiteSpace(config.NameMismatchRegex) &&
                                     Regex.IsMatch(mount.Device, config.NameMismatchRegex);
                var isTypeMatch = !string.IsNullOrWhiteSpace(config.TypeMatchRegex) &&
                                  Regex.IsMatch(mount.FsType, config.TypeMatchRegex);
                var isTypeMismatch = !string.IsNullOrWhiteSpace(config.TypeMismatchRegex) &&
                                     Regex.IsMatch(mount.FsType, config.TypeMismatchRegex);

                // The drive is kept only if it satisfies both match patterns and neither mismatch
                // pattern. Any one mismatch hit excludes it, even when both match patterns hit.
                if (!(isNameMatch && isTypeMatch) || isNameMismatch || isTypeMismatch)
                    continue;
                
                // The per-mount labels are added first, and config labels go in with TryAdd, so
                // config labels cannot override fstype, device or mountpoint. All series for this
                // drive share this one dictionary instance.
                Dictionary<string, string> labels = new()
                {
                    { "fstype", mount.FsType },
                    { "device", mount.Device },
                    { "mountpoint", mount.MountPoint }
                };

                foreach (var label in config.Labels)
                {
                    labels.TryAdd(label.Key, label.Value);
                }

                // df -Pk reports 1024-byte units, so the value is scaled to bytes; for example,
                // 2048 available becomes 2097152.
                if (drive.Available.HasValue)
                {
                    MetricItem item = new()
                    {
                        Labels = labels,
                        Value = drive.Available.Value * 1024d,
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                    };

                    // The list for each metric name is created when its first item arrives, so a
                    // metric with no values has no key at all.
                    if (!metrics.ContainsKey("node_filesystem_avail_bytes"))
                    {
                        metrics.Add("node_filesystem_avail_bytes", new List<MetricItem>());
                    }

                    metrics["node_filesystem_avail_bytes"].Add(item);
                }

                if (drive.TotalSize.HasValue)
                {
                    MetricItem item = new()
                    {
                        Labels = labels,
                        Value = drive.TotalSize.Value * 1024d,
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                    };

                    if (!metrics.ContainsKey("node_filesystem_size_bytes"))
                    {
                        metrics.Add("node_filesystem_size_bytes", new List<MetricItem>());
                    }

                    metrics["node_filesystem_size_bytes"].Add(item);
                }
                
                // The read-only flag is emitted for every kept drive: 1 when the mount options
                // contain "ro", otherwise 0.
                MetricItem roItem = new()
                {
                    Labels = labels,
                    Value = mount.MountOptions.Contains("ro") ? 1 : 0,
                    DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                };

                if (!metrics.ContainsKey("node_filesystem_readonly"))
                {
                    metrics.Add("node_filesystem_readonly", new List<MetricItem>());
                }

                metrics["node_filesystem_readonly"].Add(roItem);
                
                // Inode counts from df -i are plain counts and are not scaled.
                if (inode.InodesCount.HasValue)
                {
                    MetricItem item = new()
                    {
                        Labels = labels,
                        Value = inode.InodesCount.Value,
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                    };

                    if (!metrics.ContainsKey("node_filesystem_files"))
                    {
                        metrics.Add("node_filesystem_files", new List<MetricItem>());
                    }

                    metrics["node_filesystem_files"].Add(item);
                }
                
                if (inode.InodesFreeCount.HasValue)
                {
                    MetricItem item = new()
                    {
                        Labels = labels,
                        Value = inode.InodesFreeCount.Value,
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                    };

                    if (!metrics.ContainsKey("node_filesystem_files_free"))
                    {
                        metrics.Add("node_filesystem_files_free", new List<MetricItem>());
                    }

                    metrics["node_filesystem_files_free"].Add(item);
                }
            }
        }

        return metrics;
    }

    /// <summary>
    /// Picks SSH or the local shell depending on whether a client is present. Any non-empty error
    /// text is turned into an exception, and every exception ends in the catch below.
    /// </summary>
    private async Task<IEnumerable<InodesParser.InodeInfo>> GetInodes(MetricCollectorOptions options, SshClient? client)
    {
        try
        {
            if (client is not null)
            {
                var inodesResult = await _commandProvider.ProcessSshCommand(client, GetFilesInfoCommand,
                    options.CancellationToken);

                if (!string.IsNullOrEmpty(inodesResult.Error))
                {
                    throw new SshProcessException(inodesResult.Error);
                }

                return InodesParser.Parse(inodesResult.Output);
            }

            var localInodesResult =
                await _commandProvider.ProcessShellCommand(GetFilesInfoCommand, options.CancellationToken);

            if (!string.IsNullOrEmpty(localInodesResult.Error))
            {
                throw new ShellProcessException(localInodesResult.Error);
            }

            return InodesParser.Parse(localInodesResult.Output);
        }
        catch (Exception ex)
        {
            // Failures are only logged as a warning; the empty list lets the rest of the
            // collection carry on.
            Logger.LogWarning(ex,
                "{Category} metrics: There was exception while collect metrics. Details: {ErrorMessage}", Category,
                ex.Message);
            return new List<InodesParser.InodeInfo>();
        }
    }
    
    /// <summary>
    /// Unlike the other two reads, the local path reads the mount file directly instead of running
    /// a command, and its errors become FileReadProcessException.
    /// </summary>
    private async Task<IEnumerable<ProcMountsParser.MountInfo>> GetMounts(MetricCollectorOptions options, SshClient? client)
    {
        try
        {
            if (client is not null)
            {
                var mountsResult = await _commandProvider.ProcessSshCommand(client, GetMountsRemoteCommand,
                    options.CancellationToken);

                if (!string.IsNullOrEmpty(mountsResult.Error))
                {
                    throw new SshProcessException(mountsResult.Error);
                }

                return ProcMountsParser.Parse(mountsResult.Output);
            }

            var localMountsResult =
                await _commandProvider.ProcessReadFile(GetMountsLocalPath, options.CancellationToken);

            if (!string.IsNullOrEmpty(localMountsResult.Error))
            {
                throw new FileReadProcessException(localMountsResult.Error);
            }

            return ProcMountsParser.Parse(localMountsResult.Output);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex,
                "{Category} metrics: There was exception while collect metrics. Details: {ErrorMessage}", Category,
                ex.Message);
            return new List<ProcMountsParser.MountInfo>();
        }
    }
    
    /// <summary>
    /// Returns block usage parsed by DrivesParser. The drive list drives the main loop, so an empty
    /// result here yields no filesystem series at all.
    /// </summary>
    private async Task<IEnumerable<DrivesParser.DriveInfo>> GetDrives(MetricCollectorOptions options, SshClient? client)
    {
        try
        {
            if (client is not null)
            {
                var drivesResult = await _commandProvider.ProcessSshCommand(client, GetDriveInfoCommand,
                    options.CancellationToken);

                if (!string.IsNullOrEmpty(drivesResult.Error))
                {
                    throw new SshProcessException(drivesResult.Error);
                }

                return DrivesParser.Parse(drivesResult.Output);
            }

            var localDrivesResult =
                await _commandProvider.ProcessShellCommand(GetDriveInfoCommand, options.CancellationToken);

            if (!string.IsNullOrEmpty(localDrivesResult.Error))
            {
                throw new ShellProcessException(localDrivesResult.Error);
            }

            return DrivesParser.Parse(localDrivesResult.Output);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex,
                "{Category} metrics: There was exception while collect metrics. Details: {ErrorMessage}", Category,
                ex.Message);
            return new List<DrivesParser.DriveInfo>();
        }
    }
}
