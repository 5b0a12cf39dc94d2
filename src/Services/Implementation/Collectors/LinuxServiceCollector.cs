/*
 * Reports systemd service states as node_systemd_unit_state metrics. Services come from the
 * systemd service when no SSH client is given; otherwise they come from systemctl run over SSH. A
 * service is kept only if its name matches NameMatchRegex and does not match NameMismatchRegex.
 * Each kept service yields one item per known state, valued 1 for its current state and 0 for the
 * others, and carries the config's labels.
 */
using Agent.Plugins.NodeInfo.Exeptions;
using Agent.Plugins.NodeInfo.Models;
using Agent.Plugins.NodeInfo.Models.Configs;
using Agent.Plugins.NodeInfo.ServiceOptions;
using Agent.Plugins.NodeInfo.SystemdServices;
using Microsoft.Extensions.Logging;
using Renci.SshNet;
using Renci.SshNet.Common;
using System.Text.Json;
using System.Text.RegularExpressions;
using static Agent.Plugins.NodeInfo.Parsers.SystemdParser;

namespace Agent.Plugins.NodeInfo.Services.Implementation.Collectors;

public class LinuxServiceCollector : SystemMetricCollectorBase
{
    private readonly ISystemCommandProvider _commandProvider;
    private readonly ISystemdService _systemdService;

    /// <summary>
    /// With --plain and --no-legend, systemctl prints one unit per line, with no header, footer or
    /// tree markers.
    /// </summary>
    private const string GetServicesRemoteCommand = "systemctl list-units --type=service --all --plain --no-legend";
    /// <summary>
    /// {0} receives the shell-quoted service name. With --value, systemctl prints only the value,
    /// e.g. simple rather than Type=simple.
    /// </summary>
    private const string GetServiceTypeRemoteCommand = "systemctl show {0} -p Type --value";

    /// <summary>
    /// Every kept service gets one item for each of these five states. A status outside this list
    /// produces 0 for all five.
    /// </summary>
    private static readonly string[] _states = new[] { "activating", "active", "inactive", "deactivating", "failed" };

    public LinuxServiceCollector(
        ILogger<LinuxServiceCollector> logger,
        ISystemCommandProvider commandProvider,
        ISystemdService systemdService)
        : base(logger, "service")
    {
        _commandProvider = commandProvider;
        _systemdService = systemdService;
    }

    protected override async Task<IDictionary<string, IList<MetricItem>>> GetMetricsCore(MetricCollectorOptions options, SshClient? client = null)
    {
        var metrics = new Dictionary<string, IList<MetricItem>>();

        Logger.LogDebug("Start retrieve {Category} metrics", Category);

        ServiceMetricConfig? config = options.ScrapeConfig?.ScrapeServices;

        // Выходим если конфиг сгенерировал null значение
        if (config == null)
        {
            // An empty dictionary means no metrics for this category, and the base class then logs
            // a count of 0.
            return metrics;
        }

        Logger.LogDebug("Config: {Config}", JsonSerializer.Serialize(config));

        IEnumerable<ServiceData> data = client == null
            ? await _systemdService.GetServicesData()
            : await GetServicesBySystemctl(options, client);

        Logger.LogDebug("Raw result for {Category} metrics: {Raw}", Category, JsonSerializer.Serialize(data));

        Logger.LogDebug("Parsing result for {Category} metrics", Category);

        // These labels are added to the config's own Labels dictionary, so they remain there after
        // this call. Dictionary.Add throws if the key is already present, and the base class
        // catches that exception and returns no metrics.
        if (!string.IsNullOrEmpty(config.ConfigItemComponent))
        {
            config.Labels.Add("configItemComponent", config.ConfigItemComponent);
        }

        if (!string.IsNullOrEmpty(config.ConfigItemComponentSlot))
        {
            config.Labels.Add("configItemComponentSlot", config.ConfigItemComponentSlot);
        }

        foreach (var service in data)
        {
            // Cancellation stops the loop but keeps the items built so far, and those items are
            // still returned.
            if (options.CancellationToken.IsCancellationRequested)
            {
                break;
            }

            // A blank NameMatchRegex makes isMatched false, so every service is skipped; a match
            // pattern is required for any output. A blank mismatch pattern excludes nothing. An
            // invalid pattern makes Regex.IsMatch throw.
            bool isMatched = !string.IsNullOrWhiteSpace(config.NameMatchRegex) && Regex.IsMatch(service.Name, config.NameMatchRegex);
            bool isMismatched = !string.IsNullOrWhiteSpace(config.NameMismatchRegex) && Regex.IsMatch(service.Name, config.NameMismatchRegex);

            if (!isMatched || isMismatched)
            {
                continue;
            }

            foreach (string state in _states)
            {
                // The comparison ignores case, so "Active" counts as the active state.
                bool isCurrentStatus = string.Equals(state, service.ActiveStatus, StringComparison.OrdinalIgnoreCase);

                MetricItem metricItem = new()
                {
                    Labels = new Dictionary<string, string>
                    {
                        ["name"] = service.Name,
                        ["state"] = state
                    },
                    Value = isCurrentStatus ? 1 : 0,
                    DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                };

                // TryAdd keeps the name and state labels when a config label uses the same key.
                foreach (var label in config.Labels)
                {
                    metricItem.Labels.TryAdd(label.Key, label.Value);
                }

                // The list is created on first use, so if no service matches, the result stays an
                // empty dictionary.
                if (!metrics.ContainsKey("node_systemd_unit_state"))
                {
                    metrics.Add("node_systemd_unit_state", new List<MetricItem>());
                }

                metrics["node_systemd_unit_state"].Add(metricItem);
            }
        }

        return metrics;
    }

    private async Task<IEnumerable<ServiceData>> GetServicesBySystemctl(
        MetricCollectorOptions options,
        SshClient client)
    {
        try
        {
            SshResult sshResultServices = await _commandProvider.ProcessSshCommand(client, GetServicesRemoteCommand, options.CancellationToken);

            // The parsed services are materialized once, so the Type values set in the loop below
            // stay on the same objects that are returned.
            IEnumerable<ServiceData> services = Parse(sshResultServices.Output).ToList();

            foreach (var service in services)
            {
                // Each service costs one more SSH round trip. Quoting keeps names with spaces or
                // shell characters as a single argument.
                var sshResultServiceType = await _commandProvider.ProcessSshCommand(client, string.Format(GetServiceTypeRemoteCommand, QuoteShellArgument(service.Name)), options.CancellationToken);

                // Any error output for one service throws, and the catch below then discards every
                // service, not only that one.
                if (!string.IsNullOrEmpty(sshResultServiceType.Error))
                {
                    throw new SshProcessException(sshResultServiceType.Error);
                }

                service.Type = sshResultServiceType.Output;
            }

            return services;
        }
        catch (Exception e)
        {
            // The error is logged and an empty list is returned, so GetMetricsCore sees no
            // services rather than an exception.
            Logger.LogWarning(e, "{Category} metrics: There was exception while collect metrics. Details: {ErrorMessage}", Category, e.Message);
            return new List<ServiceData>();
        }
    }

    private static string QuoteShellArgument(string value)
    {
        // Wraps the value in single quotes and turns each embedded ' into '\'' (close the quote,
        // add an escaped quote, reopen). For example, a'b becomes 'a'\''b', and null becomes ''.
        return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
    }
}
