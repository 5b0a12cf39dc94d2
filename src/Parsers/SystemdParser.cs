/*
 * Turns plain-text systemd unit listings into ServiceData objects, one per non-empty line. Parse
 * splits on CRLF or LF and builds every item at once through ToList. As a result, a malformed line
 * throws SystemdParseException from Parse itself rather than later, during enumeration. Each line
 * keeps only the unit name and its third column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agent.Plugins.NodeInfo.Exeptions;

namespace Agent.Plugins.NodeInfo.Parsers;

/// <summary>
/// Parses systemd services raw into <see cref="ServiceData" />.
/// </summary>
public static class SystemdParser
{
    /// <summary>
    /// Parses systemd <paramref name="services" /> data.
    /// </summary>
    public static IEnumerable<ServiceData> Parse(string services)
    {
        var lines = services.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);

        return lines.Select(line => new ServiceData(line)).ToList();
    }

    /// <summary>
    /// Describes service object.
    /// </summary>
    public class ServiceData
    {
        /// <summary>
        /// Name of the service.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Status of service.
        /// </summary>
        public string ActiveStatus { get; }

        /// <summary>
        /// Type of the service.
        /// </summary>
        public string? Type { get; set; }

        /// <param name="name">Name of the service.</param>
        /// <param name="activeStatus">Status of service.</param>
        /// <param name="type">Type of the service.</param>
        public ServiceData(string name, string activeStatus, string? type)
        {
            Name = name;
            ActiveStatus = activeStatus;
            Type = type;
        }

        /// <summary>
        /// Creates new object based on raw systemd CLI string.
        /// </summary>
        /// <param name="rawLine">
        /// * Line in such systemd format:
        ///      - dbus.service                                loaded    active     running   D-Bus System Message Bus;
        ///   - dbus-broker.service                         loaded    activating start-pre   D-Bus System Message Bus
        ///   x arp-ethers.service                          not-found inactive   dead        arp-ethers.service
        ///   ? alias-service.service                       not-found active     running     alias-service.service
        ///   * swapfile-pre.service                         loaded    failed     failed      Make /var/swap file.
        /// </param>
        public ServiceData(string rawLine)
        {
            // Removes the ● marker and outer whitespace, then splits on runs of spaces, so "●
            // dbus.service  loaded  active running" gives dbus.service, loaded, active, running.
            var values = rawLine.Replace("●", "").Trim().Split(' ',
                StringSplitOptions.RemoveEmptyEntries);

            // Fewer than three tokens means the status column is missing, and one such line aborts
            // the whole Parse call.
            if (values.Length < 3)
            {
                throw new SystemdParseException("Parsing error in string: " + rawLine);
            }

            // Token 0 is the name and token 2 the active state; token 1, the load state, and the
            // description are discarded, and Type stays null.
            Name = values[0];
            ActiveStatus = values[2];
        }
    }
}
