using Agent.Plugins.NodeInfo.Models;
using Monq.ShellProvider.Models;
using Renci.SshNet;

namespace Agent.Plugins.NodeInfo.Services;

/// <summary>
/// Runs commands and reads files on this machine or over SSH.
/// </summary>
public interface ISystemCommandProvider
{
    /// <summary>
    /// Runs <paramref name="command" /> over the SSH <paramref name="client" />, connecting it first if needed.
    /// </summary>
    Task<SshResult> ProcessSshCommand(SshClient client, string command, CancellationToken cancellationToken);

    /// <summary>
    /// Runs <paramref name="command" /> in a local shell.
    /// </summary>
    Task<ShellResult> ProcessShellCommand(string command, CancellationToken cancellationToken);

    /// <summary>
    /// Reads a local file.
    /// </summary>
    Task<FileReadResult> ProcessReadFile(string path, CancellationToken cancellationToken);
}
