using System.Text.RegularExpressions;

namespace Agent.Plugins.NodeInfo.Parsers;

internal static partial class ProcDiskStatsParser
{
    private static readonly Regex _lineRegex = LinesRegex();

    public readonly struct DiskInfo
    {
        public long MajorNumber { get; }
        public long MinorNumber { get; }

        /// <summary>
        /// The device name. Example, sda, sdb1
        /// </summary>
        public string DeviceName { get; }

        /// <summary>
        /// Number of reads completed
        /// </summary>
        public ulong ReadsCompleted { get; }

        /// <summary>
        /// Number of reads completed that were combined with one that was already in the queue
        /// </summary>
        public ulong ReadsMerged { get; }

        /// <summary>
        /// Number of sectors read
        /// </summary>
        public ulong SectorsRead { get; }

        /// <summary>
        /// Time spend reading (ms)
        /// </summary>
        public uint ReadTime { get; }

        /// <summary>
        /// Number of writes completed
        /// </summary>
        public ulong WritesCompleted { get; }

        /// <summary>
        /// Number of writes merges (combined request with one in a queue)
        /// </summary>
        public ulong WritesMerged { get; }

        /// <summary>
        /// Number of sectors written
        /// </summary>
        public ulong SectorsWritten { get; }

        /// <summary>
        /// Time spend writing (ms)
        /// </summary>
        public uint WriteTime { get; }

        /// <summary>
        /// Number of I/Os currently in progress
        /// </summary>
        public uint IosInProgress { get; }

        /// <summary>
        /// Time spent doing I/O
        /// </summary>
        public uint IoTime { get; }

        /// <summary>
        /// Weighted time spent doing I/O (IOs in progress x time since last update)
        /// </summary>
        public uint WeightedIoTime { get; }

        public DiskInfo(string rawLine)
        {
            var parts = rawLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            MajorNumber = long.Parse(parts[0]);
            MinorNumber = long.Parse(parts[1]);
            DeviceName = parts[2];
            ReadsCompleted = ulong.Parse(parts[3]);
            ReadsMerged = ulong.Parse(parts[4]);
            SectorsRead = ulong.Parse(parts[5]);
            ReadTime = uint.Parse(parts[6]);
            WritesCompleted = ulong.Parse(parts[7]);
            WritesMerged = ulong.Parse(parts[8]);
            SectorsWritten = ulong.Parse(parts[9]);
            WriteTime = uint.Parse(parts[10]);
            IosInProgress = uint.Parse(parts[11]);
            IoTime = uint.Parse(parts[12]);
            WeightedIoTime = uint.Parse(parts[13]);
        }
    }

    public static IEnumerable<DiskInfo> Parse(string diskstats)
    {
        return diskstats
            .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
            .Where(line => !string.IsNullOrWhiteSpace(line) && _lineRegex.IsMatch(line))
            .Select(line => new DiskInfo(line));
    }

    [GeneratedRegex(@"^\s*\d+\s+\d+\s+(sd[a-z]+|nvme\d+n\d+|hd[a-z]+|xvd[a-z]+|vd[a-z]+)\b", RegexOptions.Multiline | RegexOptions.Compiled)]
    private static partial Regex LinesRegex();
}
