using Agent.Plugins.NodeInfo.Enums;

namespace Agent.Plugins.NodeInfo.Configuration.Constants;

/// <summary>
/// Where the os collector reads each uname value.
/// </summary>
internal static class LinuxOsConstants
{
    /// <summary>
    /// Commands run over SSH.
    /// </summary>
    public static readonly IReadOnlyDictionary<LinuxOsCommands, string> RemoteCommands = new Dictionary<LinuxOsCommands, string>
    {
        [LinuxOsCommands.GetDomain] = "cat /proc/sys/kernel/domainname",
        [LinuxOsCommands.GetMachineName] = "uname -m",
        [LinuxOsCommands.GetNodeName] = "uname -n",
        [LinuxOsCommands.GetRelease] = "uname -r",
        [LinuxOsCommands.GetSystem] = "uname -s",
        [LinuxOsCommands.GetVersion] = "uname -v"
    };

    /// <summary>
    /// Files read on this machine.
    /// </summary>
    public static readonly IReadOnlyDictionary<LinuxOsCommands, string> LocalPaths = new Dictionary<LinuxOsCommands, string>
    {
        [LinuxOsCommands.GetDomain] = "/proc/sys/kernel/domainname",
        [LinuxOsCommands.GetMachineName] = "/proc/sys/kernel/arch",
        [LinuxOsCommands.GetNodeName] = "/proc/sys/kernel/hostname",
        [LinuxOsCommands.GetRelease] = "/proc/sys/kernel/osrelease",
        [LinuxOsCommands.GetSystem] = "/proc/sys/kernel/ostype",
        [LinuxOsCommands.GetVersion] = "/proc/sys/kernel/version"
    };
}
