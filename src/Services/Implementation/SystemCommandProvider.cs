/*
 * Runs commands and reads files for the plugin's services, returning output and error text as
 * result objects. SSH commands use the given client, local commands go through bash via the shell
 * provider, and local file reads catch exceptions and report them as error results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Agent.Plugins.NodeInfo.Models;
using Monq.ShellProvider.Models;
using Monq.ShellProvider.Services;
using Renci.SshNet;

namespace Agent.Plugins.NodeInfo.Services.Implementation;

internal class SystemCommandProvider : ISystemCommandProvider
{
    private readonly IShellProvider _shellProvider;

    public SystemCommandProvider(IShellProvider shellProvider)
    {
        _shellProvider = shellProvider;
    }

    public async Task<SshResult> ProcessSshCommand(SshClient client, string command, CancellationToken cancellationToken)
    {
        // Connects lazily on first use and reuses an open connection; if the client still isn't
        // connected, an error result is returned instead of running the command.
        if (!client.IsConnected)
        {
            await client.ConnectAsync(cancellationToken);
        }

        if (!client.IsConnected)
        {
            return SshResult.GetErrorResult("Failed to establish SSH connection.");
        }

        // RunCommand blocks until the command finishes; the command is disposed after its output
        // and error text are copied into the result.
        using var executingCommand = client.RunCommand(command);

        return new SshResult(executingCommand.Result, executingCommand.Error);
    }

    public async Task<ShellResult> ProcessShellCommand(
        string command,
        CancellationToken cancellationToken)
    {
        return await _shellProvider.Process("bash", command, new Dictionary<string, string>(), cancellationToken);
    }

    public async Task<FileReadResult> ProcessReadFile(string path, CancellationToken cancellationToken)
    {
        try
        {
            var fileContent = await File.ReadAllTextAsync(path, cancellationToken);
            return new FileReadResult(fileContent);
        }
        catch (FileNotFoundException e)
        {
            return FileReadResult.GetErrorResult("File is not found: " + path + ". Details: " + e.Message);
        }
        catch (UnauthorizedAccessException e)
        {
            return FileReadResult.GetErrorResult("Unauthorized access: " + path + ". Details: " + e.Message);
        }
        catch (Exception e)
        {
            return FileReadResult.GetErrorResult("Error: " + path + ". Details: " + e.Message);
        }
    }
}
