using Tmds.DBus;

namespace Agent.Plugins.NodeInfo.SystemdServices;

/// <summary>
/// D-Bus proxy of systemd's org.freedesktop.systemd1.Manager.
/// </summary>
[DBusInterface("org.freedesktop.systemd1.Manager")]
public interface ISystemdManagerService : IDBusObject
{
    /// <summary>
    /// Lists the units: name, description, load state, active state, sub state, followed unit,
    /// unit path, job id, job type and job path.
    /// </summary>
    Task<(string, string, string, string, string, string, ObjectPath, uint, string, ObjectPath)[]> ListUnitsAsync();
}
