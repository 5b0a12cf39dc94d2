/*
 * Parses tabular text into OsInfo values with the same six-column layout as the inode parser:
 * Parse skips the first non-empty line, and each constructor splits its line on spaces and reads
 * the columns by position.
 */
namespace Agent.Plugins.NodeInfo.Parsers;

internal static class OsParser
{
    public readonly struct OsInfo
    {
        /// <summary>
        /// All six properties are private, so the parsed values can be read only by code inside
        /// OsInfo.
        /// </summary>
        private string Filesystem { get; }
        private int? InodesCount { get; }
        private int? InodesUsedCount { get; }
        private int? InodesFreeCount { get; }
        private double? InodesUsePercent { get; }
        private string MountedOn { get; }

        public OsInfo(string rawLine)
        {
            InodesCount = null;
            InodesUsedCount = null;
            InodesFreeCount = null;
            InodesUsePercent = null;

            var parts = rawLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            Filesystem = parts[0];

            // Columns 1 to 3 go through int.TryParse, and column 4 goes through double.TryParse
            // after "%" is trimmed. A failed parse leaves the property null, while a missing
            // column throws IndexOutOfRangeException.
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

    public static IEnumerable<OsInfo> Parse(string commandResult)
    {
        var lines = commandResult
            .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
            .Skip(1) // Пропускаем первый элемент, так как он идентифицирует нам заголовок
            .Select(line => new OsInfo(line));

        return lines.ToList();
    }
}
