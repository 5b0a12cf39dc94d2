namespace Agent.Plugins.NodeInfo.Enums;

/// <summary>
/// The uname values that the os collector reads.
/// </summary>
public enum LinuxOsCommands
{
    GetDomain,
    GetMachineName,
    GetNodeName,
    GetRelease,
    GetSystem,
    GetVersion
}
