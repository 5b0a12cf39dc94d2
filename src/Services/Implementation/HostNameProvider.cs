/*
 * Reads the machine's host name by running the hostname command, over SSH when a client is given
 * and through the local shell otherwise, and returns the output without line breaks.
 */
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet;

namespace Agent.Plugins.NodeInfo.Services.Implementation;

internal class HostNameProvider : IHostNameProvider
{
    private const string GetHostNameCommand = "hostname";
    private readonly ISystemCommandProvider _commandProvider;

    public HostNameProvider(ISystemCommandProvider commandProvider)
    {
        _commandProvider = commandProvider;
    }

    public async Task<string> Get(CancellationToken cancellationToken, SshClient client = null)
    {
        var result = string.Empty;
        if (client != null)
        {
            result = (await _commandProvider.ProcessSshCommand(client, GetHostNameCommand, cancellationToken)).Output;
        }
        else
        {
            result = (await _commandProvider.ProcessShellCommand(GetHostNameCommand, cancellationToken)).Output;
        }

        // Strips CRLF first and then any LF left, so "node1\r\n" and "node1\n" both become
        // "node1"; breaks inside the text are removed as well.
        return result.Replace("\r\n", string.Empty).Replace("\n", string.Empty);
    }
}
