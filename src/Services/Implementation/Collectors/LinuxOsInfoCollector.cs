/*
 * Builds a single node_uname_info metric with value 1 whose labels carry the host's domain name,
 * machine architecture, node name, release, system name and version. Each value comes from
 * GetCommandValue. With an SSH client it runs the command mapped in
 * LinuxOsConstants.RemoteCommands; otherwise it reads the file mapped in LocalPaths. The machine
 * architecture is a local exception and is resolved through GetLocalMachineArchitecture, which
 * falls back to /proc/cpuinfo and the device tree. A failed lookup becomes an empty label rather
 * than an error, so the metric is still emitted.
 */
using Agent.Plugins.NodeInfo.Configuration.Constants;
using Agent.Plugins.NodeInfo.Enums;
using Agent.Plugins.NodeInfo.Exeptions;
using Agent.Plugins.NodeInfo.Models;
using Agent.Plugins.NodeInfo.Models.Configs;
using Agent.Plugins.NodeInfo.ServiceOptions;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet;
using SshException = Renci.SshNet.Common.SshException;

namespace Agent.Plugins.NodeInfo.Services.Implementation.Collectors
{
    /// <summary>
    /// Linux Os Info Collector
    /// uname info
    /// </summary>
    internal class LinuxOsInfoCollector : SystemMetricCollectorBase
    {
        private readonly ISystemCommandProvider _commandProvider;

        public LinuxOsInfoCollector(ILogger<LinuxOsInfoCollector> logger, ISystemCommandProvider commandProvider) : base(logger, "os")
        {

            _commandProvider = commandProvider;
        }

        protected override async Task<IDictionary<string, IList<MetricItem>>> GetMetricsCore(
            MetricCollectorOptions options, SshClient? client = null)
        {
            var metrics = new Dictionary<string, IList<MetricItem>>();
            Logger.LogDebug("Start retrieve {Category} metrics", Category);
            // A missing ScrapeOsInfo section turns this collector off, and the empty dictionary is
            // returned.
            MetricConfigBase? config = options.ScrapeConfig?.ScrapeOsInfo;
            if (config == null)
            {
                return metrics;
            }

            Logger.LogDebug("Config: {Config}", JsonSerializer.Serialize(config));

            // The six lookups are awaited one after another in initializer order, not
            // concurrently.
            Dictionary<string, string> results = new Dictionary<string, string>
            {
                ["domainname"] = await GetCommandValue(options, LinuxOsCommands.GetDomain, client),
                ["machine"] = await GetCommandValue(options, LinuxOsCommands.GetMachineName, client),
                ["nodename"] = await GetCommandValue(options, LinuxOsCommands.GetNodeName, client),
                ["release"] = await GetCommandValue(options, LinuxOsCommands.GetRelease, client),
                ["sysname"] = await GetCommandValue(options, LinuxOsCommands.GetSystem, client),
                ["version"] = await GetCommandValue(options, LinuxOsCommands.GetVersion, client),
            };
            if (!string.IsNullOrEmpty(config.ConfigItemComponent))
            {
                results.Add("configItemComponent", config.ConfigItemComponent);
            }
            if (!string.IsNullOrEmpty(config.ConfigItemComponentSlot))
            {
                results.Add("configItemComponentSlot", config.ConfigItemComponentSlot);
            }

            // TryAdd lets configured labels fill in only keys not already set, so they cannot
            // replace a uname value or a component label.
            foreach (var label in config.Labels)
            {
                results.TryAdd(label.Key, label.Value);
            }

            Logger.LogDebug("Raw result for {Category} metrics: {Raw}", Category,
                JsonSerializer.Serialize(results));

            Logger.LogDebug("Parsing result for {Category} metrics", Category);

            // The dictionary is new on every call, so this always creates the list and adds
            // exactly one item.
            if (!metrics.ContainsKey("node_uname_info"))
            {
                metrics.Add("node_uname_info", new List<MetricItem>());
            }
            metrics["node_uname_info"].Add(new MetricItem
            {
                Labels = results,
                Value = 1,
                DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
            });

            return metrics;
        }

        /// <summary>
        /// Strips every CRLF and LF in the output, not only trailing ones. For example, "5.15.0\n"
        /// becomes "5.15.0". Any failure is logged and yields an empty string.
        /// </summary>
        private async Task<string> GetCommandValue(MetricCollectorOptions options, LinuxOsCommands key,
            SshClient? client = null)
        {
            try
            {
                if (client != null)
                {
                    var command = LinuxOsConstants.RemoteCommands[key];
                    var result = await _commandProvider.ProcessSshCommand(client, command, options.CancellationToken);
                    if (!string.IsNullOrEmpty(result.Error))
                    {
                        throw new SshProcessException(result.Error);
                    }

                    return result.Output.Replace("\r\n", string.Empty).Replace("\n", string.Empty);
                }

                FileReadResult fileReadResult;

                // Machine name is the only key that does not read its LocalPaths entry directly,
                // because that file may be absent.
                if (key == LinuxOsCommands.GetMachineName)
                {
                    fileReadResult = await GetLocalMachineArchitecture(options.CancellationToken);
                }
                else
                {
                    var filePath = LinuxOsConstants.LocalPaths[key];
                    fileReadResult =
                        await _commandProvider.ProcessReadFile(filePath, options.CancellationToken);
                }
                
                if (!string.IsNullOrEmpty(fileReadResult.Error))
                {
                    throw new FileReadProcessException(fileReadResult.Error);
                }

                return fileReadResult.Output.Replace("\r\n", string.Empty).Replace("\n", string.Empty);
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex,
                    "{Category} metrics: There was exception while collect metrics. Details: {ErrorMessage}",
                    Category, ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Resolution order is the mapped machine file if it exists, then /proc/cpuinfo, then the
        /// device-tree directory. An error result from the first file is not checked here;
        /// GetCommandValue checks it.
        /// </summary>
        private async Task<FileReadResult> GetLocalMachineArchitecture(CancellationToken cancellationToken)
        {
            const string aarch64 = "aarch64";
            const string arm = "ARM";
            if (File.Exists(LinuxOsConstants.LocalPaths[LinuxOsCommands.GetMachineName]))
            {
                return await _commandProvider.ProcessReadFile(LinuxOsConstants.LocalPaths[LinuxOsCommands.GetMachineName],
                    cancellationToken);
            }

            const string cpuInfoPath = "/proc/cpuinfo";
            if (File.Exists(cpuInfoPath))
            {
                var cpuInfo = await _commandProvider.ProcessReadFile(cpuInfoPath, cancellationToken);
                if (!string.IsNullOrEmpty(cpuInfo.Error))
                {
                    throw new FileReadProcessException(cpuInfo.Error);
                }

                // The word boundaries mean "lm" must stand alone, so a flag such as "lahf_lm" does
                // not match, because the underscore is a word character.
                if (Regex.IsMatch(cpuInfo.Output, @"\blm\b"))
                {
                    // Found the "lm" (Long Mode) flag, which indicates that it is a 64-bit architecture
                    return new FileReadResult("x86_64");
                }

                // This is a case-sensitive substring test on the whole cpuinfo text. The model
                // file then separates the 64-bit ARM result from the 32-bit one.
                if (cpuInfo.Output.Contains(arm) ||
                    (cpuInfo.Output.Contains("Processor") && cpuInfo.Output.Contains(arm)))
                {
                    // Found the "ARM" flag, which indicates that it is an ARM architecture

                    return File.Exists("/proc/device-tree/model")
                        ? new FileReadResult(aarch64)
                        : new FileReadResult("armv7l");
                }
            }

            // Reached when cpuinfo is missing or matched neither check. Failing this last test, an
            // error result is returned, which the caller turns into an empty machine label.
            const string deviceTreePath = "/sys/firmware/devicetree/base";
            if(Directory.Exists(deviceTreePath))
            {
                return new FileReadResult(aarch64);        
            }

            // Neither "lm" flag for x86_64 nor "ARM" flag for ARM architecture was found
            return new FileReadResult(string.Empty, "Machine info is not found");
        }
    }
}
