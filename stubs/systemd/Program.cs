/*
 * Stand-in for systemd (a host program, not rebuilt here). It connects to the bus named by
 * DBUS_SYSTEM_BUS_ADDRESS, takes the name org.freedesktop.systemd1 and serves
 * /org/freedesktop/systemd1 with org.freedesktop.systemd1.Manager.ListUnits, answered from the
 * units file given as its argument: one unit a line, "name load active sub type description".
 * Usage: SystemdStandIn <units file>; it prints "ready" once the name is taken.
 */
using Tmds.DBus;

var connection = new Connection(Address.System);
await connection.ConnectAsync();
await connection.RegisterObjectAsync(new SystemdManager(args[0]));
await connection.RegisterServiceAsync("org.freedesktop.systemd1");
Console.WriteLine("ready");
await Task.Delay(Timeout.Infinite);

[DBusInterface("org.freedesktop.systemd1.Manager")]
public interface ISystemdManager : IDBusObject
{
    Task<(string, string, string, string, string, string, ObjectPath, uint, string, ObjectPath)[]> ListUnitsAsync();
}

internal class SystemdManager(string unitsPath) : ISystemdManager
{
    public ObjectPath ObjectPath => new("/org/freedesktop/systemd1");

    public Task<(string, string, string, string, string, string, ObjectPath, uint, string, ObjectPath)[]> ListUnitsAsync()
    {
        var units = File.ReadLines(unitsPath)
            .Select(line => line.Split(' ', 6, StringSplitOptions.RemoveEmptyEntries))
            .Where(fields => fields.Length == 6)
            .Select(f => (f[0], f[5], f[1], f[2], f[3], string.Empty, new ObjectPath("/"), 0u, string.Empty, new ObjectPath("/")))
            .ToArray();

        return Task.FromResult(units);
    }
}
