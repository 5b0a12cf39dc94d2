/*
 * Reads files and counts directory entries either on a remote host over SSH or on the local
 * machine. Paths are single-quoted before they go into cat or ls commands. Any non-empty error
 * text from the command provider is turned into an exception instead of being returned.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Agent.Plugins.NodeInfo.Exeptions;
using Agent.Plugins.NodeInfo.Models;
using Renci.SshNet;

namespace Agent.Plugins.NodeInfo.Services.Implementation;

internal class ProcReadService : IProcReadService
{
    private static readonly char[] ListSeparators = { ' ', '\r', '\n' };

    private readonly ISystemCommandProvider _commandProvider;

    public ProcReadService(ISystemCommandProvider commandProvider)
    {
        _commandProvider = commandProvider;
    }

    public async Task<string> GetRawFileContent(
        string path,
        CancellationToken cancellationToken,
        SshClient client = null)
    {
        if (client != null)
        {
            // Remote reads go through cat, whereas the local branch below reads the file directly
            // without a shell.
            var sshResult = await _commandProvider.ProcessSshCommand(client, $"cat {QuoteShellArgument(path)}", cancellationToken);

            if (!string.IsNullOrEmpty(sshResult.Error))
            {
                throw new SshProcessException(sshResult.Error);
            }

            return sshResult.Output;
        }

        var localResult = await _commandProvider.ProcessReadFile(path, cancellationToken);

        if (!string.IsNullOrEmpty(localResult.Error))
        {
            throw new FileReadProcessException(localResult.Error);
        }

        return localResult.Output;
    }

    /// <summary>
    /// Getting files count in folder.
    /// </summary>
    /// <param name="path">Path to folder</param>
    /// <param name="cancellationToken"></param>
    /// <param name="client">Client for sssh connection.</param>
    public async Task<int> GetProcFilesCount(
        string path,
        CancellationToken cancellationToken,
        SshClient client = null)
    {
        if (client != null)
        {
            var sshResult = await _commandProvider.ProcessSshCommand(client, $"ls -A {QuoteShellArgument(path)}", cancellationToken);

            if (!string.IsNullOrEmpty(sshResult.Error))
            {
                throw new SshProcessException(sshResult.Error);
            }

            // Counts the whitespace-separated names printed by ls -A, which lists hidden entries
            // but not . and ..; an empty folder gives 0.
            return sshResult.Output.Split(ListSeparators, StringSplitOptions.RemoveEmptyEntries).Length;
        }

        var localResult = await _commandProvider.ProcessShellCommand($"ls -A {QuoteShellArgument(path)}", cancellationToken);

        if (!string.IsNullOrEmpty(localResult.Error))
        {
            throw new SshProcessException(localResult.Error);
        }

        return localResult.Output.Split(ListSeparators, StringSplitOptions.RemoveEmptyEntries).Length;
    }

    private static string QuoteShellArgument(string value)
    {
        // Wraps the value in single quotes and rewrites each embedded ' as '\'' (close, escaped
        // quote, reopen), so a path like it's becomes 'it'\''s' and reaches the shell as one
        // literal argument; null yields ''.
        return "'" + value?.Replace("'", "'\\''") + "'";
    }
}
