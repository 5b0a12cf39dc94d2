using static Agent.Plugins.NodeInfo.Parsers.SystemdParser;

namespace Agent.Plugins.NodeInfo.SystemdServices;

/// <summary>
/// Reads systemd services from this machine's systemd.
/// </summary>
public interface ISystemdService
{
    /// <summary>
    /// Gets the services and their active states.
    /// </summary>
    Task<IEnumerable<ServiceData>> GetServicesData();
}
