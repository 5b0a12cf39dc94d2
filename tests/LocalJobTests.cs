/*
 * Runs the local task against the real /proc of the test machine and checks the metric lines that
 * it gives for each category, mostly by comparing them with values the test reads from the same
 * files or from Environment. Several checks hold only when the tests run as root on Linux, with at
 * least one disk and a network device besides lo. The last test builds the plugin's container
 * itself to check that the caller's token reaches the collectors.
 */
using System.Text.RegularExpressions;
using Agent.Plugins.NodeInfo.Models;
using Agent.Plugins.NodeInfo.Services;
using FluentValidation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Agent.Plugins.NodeInfo.Tests;

public class LocalJobTests
{
    /// <summary>
    /// Taken from the Name: line of /proc/self/status, with the prefix cut and the tab trimmed, so
    /// "Name:\ttesthost" gives testhost; this is the kernel's short process name, which the process
    /// tests put in their filter config.
    /// </summary>
    private static readonly string OwnProcessName =
        File.ReadLines("/proc/self/status").First(line => line.StartsWith("Name:"))[5..].Trim();

    [Fact]
    public async Task Cpu_GivesSecondsOfEveryModeWithTheTaskAndCategoryLabels()
    {
        var lines = await Plugin.Run("nodeInfoLocal",
            """{"labels": {"env": "test"}, "configItemId": 7, "scrapeConfig": {"scrapeCpu": {"labels": {"team": "infra"}, "configItemComponent": "board"}}}""");

        var cpu0 = lines.Lines("node_cpu_seconds_total").Where(line => line.Contains("cpu=\"0\"")).ToList();
        Assert.Equal(["user", "nice", "system", "idle", "iowait", "irq", "softirq", "steal"],
            cpu0.Select(line => Regex.Match(line, "mode=\"(\\w+)\"").Groups[1].Value));
        // The doubled brace is a literal }, so each line must end its label set with these labels
        // in this order: the scrape labels first, then instance, then the task-level labels.
        Assert.All(cpu0, line => Assert.Contains(
            $"team=\"infra\", configItemComponent=\"board\", instance=\"{Environment.MachineName}\", env=\"test\", configItemId=\"7\"}}", line));

        var uptime = double.Parse(File.ReadAllText("/proc/uptime").Split(' ')[0]);
        // One CPU's idle time cannot exceed the uptime in /proc/uptime; the 1 second of slack
        // covers the gap between the two reads, and 0.01 is one tick at 100 ticks a second.
        Assert.InRange(Plugin.Value(cpu0.Single(line => line.Contains("mode=\"idle\""))), 0.01, uptime + 1);
    }

    [Fact]
    public async Task Memory_GivesTheFourSizesInBytes()
    {
        var lines = await Plugin.Run("nodeInfoLocal", """{"scrapeConfig": {"scrapeMemory": {}}}""");

        var memTotalKb = long.Parse(Regex.Match(File.ReadAllText("/proc/meminfo"), @"MemTotal:\s+(\d+)").Groups[1].Value);
        // MemTotal is given in kB, so 16384000 kB must appear as 16777216000 bytes.
        Assert.Equal(memTotalKb * 1024, Plugin.Value(lines.Lines("node_memory_MemTotal_bytes").Single()));
        Assert.Single(lines.Lines("node_memory_MemAvailable_bytes"));
        Assert.Single(lines.Lines("node_memory_SwapTotal_bytes"));
        Assert.Single(lines.Lines("node_memory_SwapFree_bytes"));
    }

    [Fact]
    public async Task Os_GivesTheUnameValues()
    {
        var lines = await Plugin.Run("nodeInfoLocal", """{"scrapeConfig": {"scrapeOsInfo": {}}}""");

        var line = Assert.Single(lines.Lines("node_uname_info"));
        Assert.Contains($"nodename=\"{Environment.MachineName}\"", line);
        Assert.Contains($"release=\"{File.ReadAllText("/proc/sys/kernel/osrelease").Trim()}\"", line);
        Assert.Contains("sysname=\"Linux\"", line);
        Assert.Matches("machine=\"\\w+\"", line);
        // The uname data is carried in the labels, and the line's value must be 1.
        Assert.Equal(1, Plugin.Value(line));
    }

    [Fact]
    public async Task Network_GivesTheCountersOfTheDevicesThatTheRegexesKeep()
    {
        // Including only ^lo$ must leave just the loopback device, while excluding it must drop lo
        // and still leave some other device's counters.
        var lines = await Plugin.Run("nodeInfoLocal", """{"scrapeConfig": {"scrapeNetwork": {"nameIncludeRegex": "^lo$"}}}""");
        var excluded = await Plugin.Run("nodeInfoLocal", """{"scrapeConfig": {"scrapeNetwork": {"nameExcludeRegex": "^lo$"}}}""");

        foreach (var name in new[] { "receive_bytes", "receive_errs", "receive_packets", "transmit_bytes", "transmit_errs", "transmit_packets" })
        {
            Assert.Contains("device=\"lo\"", Assert.Single(lines.Lines($"node_network_{name}_total")));
        }

        Assert.Single(lines.Lines("node_network_up"));
        Assert.DoesNotContain(excluded, line => line.Contains("device=\"lo\""));
        Assert.NotEmpty(excluded.Lines("node_network_receive_bytes_total"));
    }

    [Fact]
    public async Task FileSystem_GivesSizesAndInodesOfTheMountsThatTheRegexesKeep()
    {
        // The unanchored pattern also drops any type that contains tmpfs, such as devtmpfs; the
        // root mount must still appear exactly once.
        var lines = await Plugin.Run("nodeInfoLocal", """{"scrapeConfig": {"scrapeFileSystem": {"typeExcludeRegex": "tmpfs"}}}""");

        var root = Assert.Single(lines.Lines("node_filesystem_size_bytes"), line => line.Contains("mountpoint=\"/\""));
        Assert.True(Plugin.Value(root) > 0);
        Assert.Contains(lines.Lines("node_filesystem_avail_bytes"), line => line.Contains("mountpoint=\"/\""));
        Assert.Contains(lines.Lines("node_filesystem_files"), line => line.Contains("mountpoint=\"/\""));
        Assert.Contains(lines.Lines("node_filesystem_files_free"), line => line.Contains("mountpoint=\"/\""));
        Assert.Contains(lines.Lines("node_filesystem_readonly"), line => line.Contains("mountpoint=\"/\""));
        Assert.DoesNotContain(lines, line => line.Contains("fstype=\"tmpfs\""));
    }

    [Fact]
    public async Task Disk_GivesEveryCounterOfTheDisks()
    {
        var lines = await Plugin.Run("nodeInfoLocal", """{"scrapeConfig": {"scrapeDisk": {}}}""");
        // A mismatch regex of .* matches every device name, so the collector skips all disks, and
        // with disk as the only category no line is given.
        var excluded = await Plugin.Run("nodeInfoLocal", """{"scrapeConfig": {"scrapeDisk": {"nameExcludeRegex": ".*"}}}""");

        var names = new[]
        {
            "reads_completed_total", "reads_merged_total", "read_bytes_total", "read_time_seconds_total",
            "writes_completed_total", "writes_merged_total", "written_bytes_total", "write_time_seconds_total",
            "io_now", "io_time_seconds_total", "io_time_weighted_seconds_total"
        };
        var devices = lines.Lines("node_disk_reads_completed_total").Count;
        Assert.True(devices > 0);
        Assert.All(names, name => Assert.Equal(devices, lines.Lines("node_disk_" + name).Count));
        // Bytes come from sectors times 512, so every value must be a whole multiple of 512.
        Assert.All(lines.Lines("node_disk_read_bytes_total"), line => Assert.Equal(0, Plugin.Value(line) % 512));
        Assert.Empty(excluded);
    }

    [Fact]
    public async Task Process_GivesTheMetricsOfTheNamedProcesses()
    {
        // In a $$ raw string {{...}} interpolates, and single braces stay as literal JSON.
        var lines = await Plugin.Run("nodeInfoLocal",
            $$"""{"scrapeConfig": {"scrapeProcesses": {"configs": [{"name": "{{OwnProcessName}}"}] } } }""");

        var pid = $"pid=\"{Environment.ProcessId}\"";
        Assert.True(Plugin.Value(Assert.Single(lines.Lines("proc_num"))) >= 1);
        // user="root" holds only when the tests run as root.
        Assert.Contains(lines.Lines("proc_uptime"), line => line.Contains(pid) && line.Contains("user=\"root\""));
        // The state lines of this pid must add up to 1.
        Assert.Equal(1, lines.Lines("proc_state").Where(line => line.Contains(pid)).Sum(Plugin.Value));
        Assert.Contains(lines.Lines("proc_cpu_seconds_total"), line => line.Contains(pid) && line.Contains("mode=\"total\""));
        // Three memory lines are expected for the process.
        Assert.Equal(3, lines.Lines("proc_memory_bytes").Count(line => line.Contains(pid)));
        Assert.Contains(lines.Lines("proc_open_filedesc"), line => line.Contains(pid));
    }

    [Fact]
    public async Task Process_UserFilterKeepsOnlyTheProcessesOfTheNamedUser()
    {
        var nobody = await Plugin.Run("nodeInfoLocal",
            $$"""{"scrapeConfig": {"scrapeProcesses": {"configs": [{"name": "{{OwnProcessName}}", "user": "nobody"}] } } }""");
        var root = await Plugin.Run("nodeInfoLocal",
            $$"""{"scrapeConfig": {"scrapeProcesses": {"configs": [{"name": "{{OwnProcessName}}", "user": "root"}] } } }""");

        // The test process runs as root, so filtering on nobody must leave no line at all, not
        // even proc_num.
        Assert.Empty(nobody);
        Assert.Contains(root.Lines("proc_uptime"), line => line.Contains($"pid=\"{Environment.ProcessId}\""));
    }

    [Fact]
    public async Task NoScrapeConfig_GivesTheDefaultCategories()
    {
        var lines = await Plugin.Run("nodeInfoLocal", "{}");

        // The regex keeps the prefix before the metric's own name: node_cpu_seconds_total gives
        // node_cpu, and node_filesystem_size_bytes gives node_filesystem; proc is absent from the
        // expected defaults.
        var categories = lines.Select(line => Regex.Match(line, "^(node_[a-z]+|proc)_").Groups[1].Value).ToHashSet();
        Assert.Equal(["node_cpu", "node_disk", "node_filesystem", "node_memory", "node_network", "node_uname"], categories.Order());
    }

    [Fact]
    public async Task ScrapeConfigWithNoCategory_IsAValidationError()
    {
        // Unlike the missing config above, an empty scrapeConfig gives no defaults and raises a
        // FluentValidation error instead.
        var error = await Assert.ThrowsAsync<ValidationException>(() => Plugin.Run("nodeInfoLocal", """{"scrapeConfig": {}}"""));

        Assert.Contains("Specify at least one metrics category.", error.Message);
    }

    [Fact]
    public async Task ScrapeTimeout_TokenReachesTheCollectors()
    {
        var services = new ServiceCollection().AddLogging();
        new PluginTaskBootstrapLocalNodeInfo().RegisterServiceProvider(services, new ConfigurationBuilder().Build());
        using var provider = services.BuildServiceProvider();
        using var timeout = new CancellationTokenSource();

        // The token is cancelled only after the options are built, which checks that the options
        // keep the caller's token and not one of their own.
        var options = await provider.GetRequiredService<IMetricsService>()
            .ConfigureScrapeMetricsByTaskParameters(new TaskParameters(), timeout.Token);
        timeout.Cancel();

        Assert.Equal(timeout.Token, options.CancellationToken);
        var memory = provider.GetServices<ISystemMetricCollector>().Single(collector => collector.Category == "memory");
        // With the token already cancelled, the memory collector is expected to give no metrics.
        Assert.Empty(await memory.GetMetrics(options));
    }
}
