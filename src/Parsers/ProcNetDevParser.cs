/*
 * Parses network-device statistics text into one NetworkStatisticData per interface. Parse drops
 * the first two non-empty lines, and each remaining line is split on spaces and colons into a name
 * followed by sixteen counters: eight receive counters, then eight transmit counters.
 */
namespace Agent.Plugins.NodeInfo.Parsers;

internal static class ProcNetDevParser
{
    public readonly struct NetworkStatisticData
    {
        public string Name { get; }

        public long ReceiveBytes { get; }
        public long ReceivePackets { get; }
        public long ReceiveErrors { get; }
        public long ReceiveDropped { get; }
        public long ReceiveFifo { get; }
        public long ReceiveFrame { get; }
        public long ReceiveCompressed { get; }
        public long ReceiveMulticast { get; }

        public long TransmitBytes { get; }
        public long TransmitPackets { get; }
        public long TransmitErrors { get; }
        public long TransmitDropped { get; }
        public long TransmitFifo { get; }
        public long TransmitFrame { get; }
        public long TransmitCompressed { get; }
        public long TransmitMulticast { get; }

        public NetworkStatisticData(string rawLine)
        {
            // Splitting on ':' as well separates the interface name even when no space follows the
            // colon. For example, "eth0:1234 5 ..." gives "eth0" and then "1234".
            var parts = rawLine.Split(new[] { ' ', ':' }, StringSplitOptions.RemoveEmptyEntries);

            Name = parts[0];

            // long.Parse throws on a non-numeric or missing field, so one malformed line makes the
            // whole Parse call throw instead of skipping that line.
            ReceiveBytes = long.Parse(parts[1]);
            ReceivePackets = long.Parse(parts[2]);
            ReceiveErrors = long.Parse(parts[3]);
            ReceiveDropped = long.Parse(parts[4]);
            ReceiveFifo = long.Parse(parts[5]);
            ReceiveFrame = long.Parse(parts[6]);
            ReceiveCompressed = long.Parse(parts[7]);
            ReceiveMulticast = long.Parse(parts[8]);

            TransmitBytes = long.Parse(parts[9]);
            TransmitPackets = long.Parse(parts[10]);
            TransmitErrors = long.Parse(parts[11]);
            TransmitDropped = long.Parse(parts[12]);
            TransmitFifo = long.Parse(parts[13]);
            TransmitFrame = long.Parse(parts[14]);
            TransmitCompressed = long.Parse(parts[15]);
            TransmitMulticast = long.Parse(parts[16]);
        }
    }

    public static IEnumerable<NetworkStatisticData> Parse(string netDev)
    {
        // The first two non-empty lines are dropped without being inspected, and ToList parses
        // every remaining line immediately.
        return netDev
            .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
            .Skip(2)
            .Select(line => new NetworkStatisticData(line))
            .ToList();
    }
}
