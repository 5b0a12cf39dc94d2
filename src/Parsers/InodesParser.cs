/*
 * Turns multi-line tabular text of inode counts into InodeInfo values. Parse drops the first
 * non-empty line as a header, and each remaining line is split on spaces with six columns read by
 * position.
 */
namespace Agent.Plugins.NodeInfo.Parsers;

internal static class InodesParser
{
    public readonly struct InodeInfo
    {
        public string Filesystem { get; }
        public int? InodesCount { get; }
        public int? InodesUsedCount { get; }
        public int? InodesFreeCount { get; }
        public double? InodesUsePercent { get; }
        public string MountedOn { get; }

        /// <summary>
        /// Counts are parsed as int, so a value above int.MaxValue, such as 3000000000, fails
        /// TryParse and stays null. The percent column is trimmed of "%" and parsed as double.
        /// </summary>
        public InodeInfo(string rawLine)
        {
            InodesCount = null;
            InodesUsedCount = null;
            InodesFreeCount = null;
            InodesUsePercent = null;

            var parts = rawLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            Filesystem = parts[0];

            if (int.TryParse(parts[1], out var size))
            {
                InodesCount = size;
            }

            if (int.TryParse(parts[2], out var used))
            {
                InodesUsedCount = used;
            }

            if (int.TryParse(parts[3], out var available))
            {
                InodesFreeCount = available;
            }

            if (double.TryParse(parts[4].TrimEnd('%'), out var percentage))
            {
                InodesUsePercent = percentage;
            }

            MountedOn = parts[5];
        }
    }

    public static IEnumerable<InodeInfo> Parse(string commandResult)
    {
        var lines = commandResult
            .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
            .Skip(1) // Пропускаем первый элемент, так как он идентифицирует нам заголовок
            .Select(line => new InodeInfo(line));

        // ToList forces every line to be parsed here, so a line with too few columns throws from
        // Parse rather than during later enumeration.
        return lines.ToList();
    }
}
