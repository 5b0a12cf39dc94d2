/*
 * Collects per-interface network counters, link state and link speed as metric items grouped by
 * metric name. Data is read either locally through the command provider's file reader or remotely
 * by running cat over the given SSH client. GetMetricsCore reads /proc/net/dev once through
 * GetNetworkStatistic and filters interfaces by the configured name regexes. For each kept
 * interface it emits six counter items, then calls GetNetworkState and GetNetworkInterfaceSpeed
 * separately. Each helper logs a failure as a warning and returns an empty list or null, so one
 * failed read drops only the metrics that depend on it.
 */
using Agent.Plugins.NodeInfo.Exeptions;
using Agent.Plugins.NodeInfo.Models;
using Agent.Plugins.NodeInfo.Models.Configs;
using Agent.Plugins.NodeInfo.Parsers;
using Agent.Plugins.NodeInfo.ServiceOptions;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Renci.SshNet;
using SshException = Renci.SshNet.Common.SshException;

namespace Agent.Plugins.NodeInfo.Services.Implementation.Collectors
{
    /// <summary>
    /// Linux Network Info Collector
    /// </summary>
    internal class LinuxNetworkInfoCollector : SystemMetricCollectorBase
    {
        /// <summary>
        /// Command for collect metrics
        /// </summary>
        private const string GetNetworkStatisticRemoteCommand = "cat /proc/net/dev";
        /// <summary>
        /// Each local path names the same file its remote command cats; the {0} placeholder is
        /// filled with the interface name through string.Format.
        /// </summary>
        private const string GetNetworkStatisticLocalPath = "/proc/net/dev";
        private const string GetSpeedRemoteCommand = "cat /sys/class/net/{0}/speed";
        private const string GetSpeedLocalPath = "/sys/class/net/{0}/speed";
        private const string GetNetworkStateRemoteCommand = "cat /sys/class/net/{0}/operstate";
        private const string GetNetworkStateLocalPath = "/sys/class/net/{0}/operstate";
        /// <summary>
        /// The operstate output is compared after Trim, so "up\n" counts as up; any other text,
        /// such as "down" or "unknown", yields 0.
        /// </summary>
        private const string NetworkUp = "up";
        /// <summary>
        /// Linux reports sysfs speed in megabits per second, and one megabit is 1,000,000 / 8 =
        /// 125,000 bytes, so a speed of 1000 becomes 125,000,000 bytes per second.
        /// </summary>
        private const long MultiplierForConvertToBytesSec = 125000;
        private readonly ISystemCommandProvider _commandProvider;

        public LinuxNetworkInfoCollector(ILogger<LinuxNetworkInfoCollector> logger, ISystemCommandProvider commandProvider) : base(logger, "network")
        {
            _commandProvider = commandProvider;
        }

        /// <summary>
        /// Returns a dictionary keyed by metric name, where each list holds one item per kept
        /// interface. The up and speed metrics appear only for interfaces whose extra read
        /// succeeded.
        /// </summary>
        protected override async Task<IDictionary<string, IList<MetricItem>>> GetMetricsCore(
            MetricCollectorOptions options, SshClient? client = null)
        {
            var metrics = new Dictionary<string, IList<MetricItem>>();
            Logger.LogDebug("Start retrieve {Category} metrics", Category);
            // A missing ScrapeNetwork section turns network collection off, and the method returns
            // the empty dictionary before reading any file.
            var config = options.ScrapeConfig?.ScrapeNetwork;
            if (config == null)
            {
                return metrics;
            }

            Logger.LogDebug("Config: {Config}", JsonSerializer.Serialize(config));
            var networkInterfaces = await GetNetworkStatistic(options, client);
            Logger.LogDebug("Raw result for {Category} metrics: {Raw}", Category,
                JsonSerializer.Serialize(networkInterfaces));

            Logger.LogDebug("Parsing result for {Category} metrics", Category);

            // The component values are written into the config's own label collection, so the
            // label copy below carries them to every interface.
            if (!string.IsNullOrEmpty(config.ConfigItemComponent))
            {
                config.Labels.Add("configItemComponent", config.ConfigItemComponent);
            }
            if (!string.IsNullOrEmpty(config.ConfigItemComponentSlot))
            {
                config.Labels.Add("configItemComponentSlot", config.ConfigItemComponentSlot);
            }
            
            foreach (var networkInterface in networkInterfaces)
            {
                // Cancellation stops the loop between interfaces, and the metrics gathered so far
                // are still returned.
                if (options.CancellationToken.IsCancellationRequested)
                {
                    break;
                }

                // An empty or whitespace NameMatchRegex makes isMatch false, which skips every
                // interface. With match "^eth" and mismatch "^eth1$", eth0 is kept while eth1 and
                // lo are skipped.
                var isMatch = !string.IsNullOrWhiteSpace(config.NameMatchRegex) &&
                              Regex.IsMatch(networkInterface.Name, config.NameMatchRegex);
                var isMismatch = !string.IsNullOrWhiteSpace(config.NameMismatchRegex) &&
                                 Regex.IsMatch(networkInterface.Name, config.NameMismatchRegex);
                if (!isMatch || isMismatch)
                {
                    continue;
                }

                // The device label is added first, and the TryAdd calls below never replace an
                // existing key, so a configured label named "device" cannot override it.
                var labels = new Dictionary<string, string>
                {
                    { "device", networkInterface.Name }
                };

                foreach (var label in config.Labels)
                {
                    labels.TryAdd(label.Key, label.Value);
                }

                
                // All items for this interface share the same labels dictionary instance rather
                // than separate copies.
                var receiveBytesMetricItem = new MetricItem
                {
                    Labels = labels,
                    Value = networkInterface.ReceiveBytes,
                    DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                };
                // Each metric name gets its list on first use, and later interfaces append to that
                // same list.
                if (!metrics.ContainsKey("node_network_receive_bytes_total"))
                {
                    metrics.Add("node_network_receive_bytes_total", new List<MetricItem>());
                }
                metrics["node_network_receive_bytes_total"].Add(receiveBytesMetricItem);

                var receiveErrsMetricItem = new MetricItem
                {
                    Labels = labels,
                    Value = networkInterface.ReceiveErrors,
                    DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                };
                if (!metrics.ContainsKey("node_network_receive_errs_total"))
                {
                    metrics.Add("node_network_receive_errs_total", new List<MetricItem>());
                }
                metrics["node_network_receive_errs_total"].Add(receiveErrsMetricItem);

                var receivePacketsMetricItem = new MetricItem
                {
                    Labels = labels,
                    Value = networkInterface.ReceivePackets,
                    DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                };
                if (!metrics.ContainsKey("node_network_receive_packets_total"))
                {
                    metrics.Add("node_network_receive_packets_total", new List<MetricItem>());
                }
                metrics["node_network_receive_packets_total"].Add(receivePacketsMetricItem);

                var transmitBytesMetricItem = new MetricItem
                {
                    Labels = labels,
                    Value = networkInterface.TransmitBytes,
                    DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                };
                if (!metrics.ContainsKey("node_network_transmit_bytes_total"))
                {
                    metrics.Add("node_network_transmit_bytes_total", new List<MetricItem>());
                }
                metrics["node_network_transmit_bytes_total"].Add(transmitBytesMetricItem);

                var transmitErrsMetricItem = new MetricItem
                {
                    Labels = labels,
                    Value = networkInterface.TransmitErrors,
                    DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                };
                if (!metrics.ContainsKey("node_network_transmit_errs_total"))
                {
                    metrics.Add("node_network_transmit_errs_total", new List<MetricItem>());
                }
                metrics["node_network_transmit_errs_total"].Add(transmitErrsMetricItem);

                var transmitPacketsMetricItem = new MetricItem
                {
                    Labels = labels,
                    Value = networkInterface.TransmitPackets,
                    DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                };
                if (!metrics.ContainsKey("node_network_transmit_packets_total"))
                {
                    metrics.Add("node_network_transmit_packets_total", new List<MetricItem>());
                }
                metrics["node_network_transmit_packets_total"].Add(transmitPacketsMetricItem);

                //NodeNetworkUp
                var operState = await GetNetworkState(options, networkInterface.Name, client);
                // A null or empty state means the read failed or returned nothing, and
                // node_network_up is then left out for this interface only.
                if (!string.IsNullOrEmpty(operState))
                {
                    var networkUpMetricItem = new MetricItem
                    {
                        Labels = labels,
                        Value = operState.Trim() == NetworkUp ? 1 : 0,
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                    };
                    if (!metrics.ContainsKey("node_network_up"))
                    {
                        metrics.Add("node_network_up", new List<MetricItem>());
                    }
                    metrics["node_network_up"].Add(networkUpMetricItem);
                }

                //NodeNetworkSpeedBytes
                var speed = await GetNetworkInterfaceSpeed(options, networkInterface.Name, client);
                // Speed is null when the read failed or its output did not parse as a whole
                // number, and only the speed metric is then omitted.
                if (speed != null)
                {
                    var speedMetricItem = new MetricItem()
                    {
                        Labels = labels,
                        Value = speed.Value * MultiplierForConvertToBytesSec,
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                    };
                    if (!metrics.ContainsKey("node_network_speed_bytes"))
                    {
                        metrics.Add("node_network_speed_bytes", new List<MetricItem>());
                    }
                    metrics["node_network_speed_bytes"].Add(speedMetricItem);
                }
            }
            return metrics;
        }

        /// <summary>
        /// Any error text or exception, including a parse failure, is logged and turns into an
        /// empty list, which makes GetMetricsCore return no interface metrics. Non-empty error text
        /// counts as failure even when output is also present.
        /// </summary>
        private async Task<IEnumerable<ProcNetDevParser.NetworkStatisticData>> GetNetworkStatistic(
            MetricCollectorOptions options, SshClient? client)
        {
            try
            {
                if (client == null)
                {
                    //local execute
                    var fileReadResult =
                        await _commandProvider.ProcessReadFile(GetNetworkStatisticLocalPath,
                            options.CancellationToken);
                    if (!string.IsNullOrEmpty(fileReadResult.Error))
                    {
                        throw new FileReadProcessException(fileReadResult.Error);
                    }

                    // Turning the raw file text into per-interface records is left entirely to
                    // ProcNetDevParser.Parse.
                    return ProcNetDevParser.Parse(fileReadResult.Output);
                }

                var result = await _commandProvider.ProcessSshCommand(client, GetNetworkStatisticRemoteCommand,
                    options.CancellationToken);
                if (!string.IsNullOrEmpty(result.Error))
                {
                    throw new SshProcessException(result.Error);
                }

                return ProcNetDevParser.Parse(result.Output);
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex,
                    "{Category} metrics: There was exception while collect metrics. Details: {ErrorMessage}",
                    Category, ex.Message);
                return new List<ProcNetDevParser.NetworkStatisticData>();
            }
        }

        /// <summary>
        /// Yields the raw value from the speed file, with the conversion to bytes done by the
        /// caller. long.Parse accepts surrounding whitespace, so "1000\n" parses as 1000.
        /// </summary>
        private async Task<long?> GetNetworkInterfaceSpeed(MetricCollectorOptions options, string interfaceName,
            SshClient? client)
        {
            try
            {
                if (client == null)
                {
                    var filePath = string.Format(GetSpeedLocalPath, interfaceName);
                    var fileReadResult =
                        await _commandProvider.ProcessReadFile(filePath, options.CancellationToken);
                    if (!string.IsNullOrEmpty(fileReadResult.Error))
                    {
                        throw new FileReadProcessException(fileReadResult.Error);
                    }

                    return long.Parse(fileReadResult.Output);
                }

                var command = string.Format(GetSpeedRemoteCommand, interfaceName);
                var result = await _commandProvider.ProcessSshCommand(client, command, options.CancellationToken);
                if (!string.IsNullOrEmpty(result.Error))
                {
                    // The exception type differs from the one thrown by GetNetworkStatistic, but
                    // the catch below handles every exception type the same way.
                    throw new SshException(result.Error);
                }

                return long.Parse(result.Output);

            }
            catch (Exception ex)
            {
                // Only the message is logged, and default here is null for long?, which the caller
                // treats as "no speed".
                Logger.LogWarning(ex.Message);
                return default;
            }
        }

        /// <summary>
        /// Returns the operstate text untrimmed, leaving newline handling to the caller, and
        /// returns null on any failure.
        /// </summary>
        private async Task<string?> GetNetworkState(MetricCollectorOptions options, string interfaceName,
            SshClient? client)
        {
            try
            {
                if (client == null)
                {
                    var filePath = string.Format(GetNetworkStateLocalPath, interfaceName);
                    var fileReadResult =
                        await _commandProvider.ProcessReadFile(filePath, options.CancellationToken);
                    if (!string.IsNullOrEmpty(fileReadResult.Error))
                    {
                        throw new FileReadProcessException(fileReadResult.Error);
                    }

                    return fileReadResult.Output;
                }

                var command = string.Format(GetNetworkStateRemoteCommand, interfaceName);
                var result = await _commandProvider.ProcessSshCommand(client, command, options.CancellationToken);
                if (!string.IsNullOrEmpty(result.Error))
                {
                    throw new SshException(result.Error);
                }

                return result.Output;

            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex.Message);
                return default;
            }
        }
    }
}
