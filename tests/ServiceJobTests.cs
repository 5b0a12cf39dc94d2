namespace Agent.Plugins.NodeInfo.Tests;

/// <summary>
/// Runs the service category against the systemd stand-in that tests/run starts (stubs/systemd/units).
/// </summary>
public class ServiceJobTests
{
    private static readonly string[] OwnStates =
    [
        "name=\"dbus.service\", state=\"active\"",
        "name=\"ssh.service\", state=\"active\"",
        "name=\"cron.service\", state=\"inactive\"",
        "name=\"backup.service\", state=\"failed\""
    ];

    [Fact]
    public async Task LocalService_GivesEveryStateOfEveryServiceUnitOverDBus()
    {
        var lines = (await Plugin.Run("nodeInfoLocal", """{"scrapeConfig": {"scrapeServices": {}}}""")).Lines("node_systemd_unit_state");

        Assert.Equal(4 * 5, lines.Count);
        Assert.Equal(4, lines.Sum(Plugin.Value));
        Assert.All(OwnStates, state => Assert.Equal(1, Plugin.Value(lines.Single(line => line.Contains(state)))));
        Assert.DoesNotContain(lines, line => line.Contains(".socket") || line.Contains(".target"));
    }

    [Fact]
    public async Task LocalService_LeavesOutUnitsByTheRegexes()
    {
        var lines = await Plugin.Run("nodeInfoLocal",
            """{"scrapeConfig": {"scrapeServices": {"nameIncludeRegex": "^(cron|backup)", "nameExcludeRegex": "^backup"}}}""");

        Assert.Equal(5, lines.Count);
        Assert.All(lines, line => Assert.Contains("name=\"cron.service\"", line));
    }

    [Fact]
    public async Task RemoteService_GivesTheSameLinesOverSsh()
    {
        var local = await Plugin.Run("nodeInfoLocal", """{"scrapeConfig": {"scrapeServices": {}}}""");
        var remote = await Plugin.Run("nodeInfoRemote",
            $$"""{"sshConfig": {{RemoteJobTests.SshConfig(RemoteJobTests.InlineKey)}}, "scrapeConfig": {"scrapeServices": {} } }""");

        Assert.NotEmpty(remote);
        Assert.Equal(local.Select(Plugin.WithoutTime), remote.Select(Plugin.WithoutTime));
    }
}
