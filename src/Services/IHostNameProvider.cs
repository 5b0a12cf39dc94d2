using Renci.SshNet;

namespace Agent.Plugins.NodeInfo.Services;

/// <summary>
/// Gives the host name of the scraped machine.
/// </summary>
public interface IHostNameProvider
{
    /// <summary>
    /// Gets the host name of this machine, or of the machine behind <paramref name="client" />.
    /// </summary>
    Task<string> Get(CancellationToken cancellationToken, SshClient? client = null);
}
