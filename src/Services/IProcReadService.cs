using Renci.SshNet;

namespace Agent.Plugins.NodeInfo.Services;

/// <summary>
/// Reads /proc content on this machine or over SSH.
/// </summary>
public interface IProcReadService
{
    /// <summary>
    /// Gets the text of the file at <paramref name="path" />.
    /// </summary>
    Task<string> GetRawFileContent(string path, CancellationToken cancellationToken, SshClient? client = null);

    /// <summary>
    /// Gets the count of files in the folder at <paramref name="path" />.
    /// </summary>
    Task<int> GetProcFilesCount(string path, CancellationToken cancellationToken, SshClient? client = null);
}
