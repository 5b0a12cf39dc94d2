/*
 * Lists systemd services by querying the systemd manager over the D-Bus system bus and keeping
 * only units whose name ends in .service. Any failure is logged as a warning and yields an empty
 * list, so callers never see an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static Agent.Plugins.NodeInfo.Parsers.SystemdParser;
using Microsoft.Extensions.Logging;
using Tmds.DBus;

namespace Agent.Plugins.NodeInfo.SystemdServices.Implementation;

internal class SystemdService : ISystemdService
{
    private readonly ILogger<SystemdService> _logger;

    public SystemdService(ILogger<SystemdService> logger)
    {
        _logger = logger;
    }

    public async Task<IEnumerable<ServiceData>> GetServicesData()
    {
        try
        {
            using (var connection = new Connection(Address.System))
            {
                await connection.ConnectAsync();
                var services = await connection
                    .CreateProxy<ISystemdManagerService>("org.freedesktop.systemd1",
                        "/org/freedesktop/systemd1").ListUnitsAsync();
                // Item1 is the unit name and Item4 is passed as the second ServiceData value; the
                // third value is left null.
                return services.Where(u => u.Item1.EndsWith(".service")).Select(x => new  ServiceData(x.Item1, x.Item4, null));
            }
        }
        catch (Exception e)
        {
            _logger.LogWarning($"Error while scrape data from systemd: {e.Message}");
        }

        return new List<ServiceData>();
    }
}
