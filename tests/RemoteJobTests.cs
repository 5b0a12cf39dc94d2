using FluentValidation;
using Newtonsoft.Json;
using Renci.SshNet.Common;

namespace Agent.Plugins.NodeInfo.Tests;

/// <summary>
/// Runs nodeInfoRemote against the sshd that tests/run starts on 127.0.0.1.
/// </summary>
public class RemoteJobTests
{
    private static string Env(string name)
        => Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException(name + " is not set: run tests/run.");

    internal static string SshConfig(string auth)
        => $$"""{"host": "127.0.0.1", "port": {{Env("NODEINFO_SSH_PORT")}}, "username": "root"{{auth}}}""";

    internal static string InlineKey => ", \"privateKey\": " + JsonConvert.SerializeObject(File.ReadAllText(Env("NODEINFO_SSH_KEY")));

    [Fact]
    public async Task Remote_GivesTheSameCategoriesAsLocal()
    {
        var lines = await Plugin.Run("nodeInfoRemote", $$"""
            {"sshConfig": {{SshConfig(InlineKey)}}, "scrapeConfig": {"scrapeCpu": {}, "scrapeMemory": {}, "scrapeOsInfo": {},
             "scrapeNetwork": {}, "scrapeFileSystem": {}, "scrapeDisk": {}, "scrapeProcesses": {"configs": [{"name": "sshd"}]} } }
            """);

        foreach (var name in new[] { "node_cpu_seconds_total", "node_memory_MemTotal_bytes", "node_uname_info", "node_network_receive_bytes_total",
                     "node_filesystem_size_bytes", "node_disk_reads_completed_total", "proc_num", "proc_uptime" })
        {
            Assert.NotEmpty(lines.Lines(name));
        }

        Assert.All(lines, line => Assert.Contains($"instance=\"{Environment.MachineName}\"", line));
    }

    [Fact]
    public async Task Remote_ConnectsWithAPrivateKeyPath()
    {
        var lines = await Plugin.Run("nodeInfoRemote", $$"""
            {"sshConfig": {{SshConfig($", \"privateKeyPath\": \"{Env("NODEINFO_SSH_KEY")}\"")}}, "scrapeConfig": {"scrapeOsInfo": {} } }
            """);

        Assert.Contains("sysname=\"Linux\"", Assert.Single(lines.Lines("node_uname_info")));
    }

    [Fact]
    public async Task Remote_RejectsSshConfigsWithoutUsableCredentials()
    {
        var noCredentials = await Assert.ThrowsAsync<ValidationException>(() => Plugin.Run("nodeInfoRemote",
            $$"""{"sshConfig": {{SshConfig("")}}, "scrapeConfig": {"scrapeOsInfo": {} } }"""));
        var lockedKey = await Assert.ThrowsAsync<SshException>(() => Plugin.Run("nodeInfoRemote",
            $$"""{"sshConfig": {{SshConfig($", \"privateKeyPath\": \"{Env("NODEINFO_SSH_LOCKED_KEY")}\"")}}, "scrapeConfig": {"scrapeOsInfo": {} } }"""));

        Assert.Contains("You should configure settings with privateKey, privateKeyPath or password.", noCredentials.Message);
        Assert.StartsWith("A password is required for private key", lockedKey.Message);
    }
}
