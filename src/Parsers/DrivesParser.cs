/*
 * Turns multi-line tabular text, one filesystem per line, into DriveInfo values: Parse splits the
 * text into non-empty lines, and each constructor splits its line on spaces and reads six columns
 * by position.
 */
namespace Agent.Plugins.NodeInfo.Parsers;

internal static class DrivesParser
{
    public readonly struct DriveInfo
    {
        public string Filesystem { get; }
        public double? TotalSize { get; }
        public double? Used { get; }
        public double? Available { get; }
        public double? UsePercent { get; }
        public string MountedOn { get; }

        public DriveInfo(string rawLine)
        {
            TotalSize = null;
            Used = null;
            Available = null;
            UsePercent = null;

            // Removing empty entries collapses runs of spaces into single separators. A line with
            // fewer than six columns makes the indexing below throw IndexOutOfRangeException.
            var parts = rawLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            Filesystem = parts[0];

            if (double.TryParse(parts[1], out var size))
            {
                TotalSize = size;
            }

            if (double.TryParse(parts[2], out var used))
            {
                Used = used;
            }

            if (double.TryParse(parts[3], out var available))
            {
                Available = available;
            }

            // The trailing percent sign is trimmed first, so "42%" yields 42. Any numeric column
            // that fails TryParse leaves its property null instead of throwing.
            if (double.TryParse(parts[4].TrimEnd('%'), out var percentage))
            {
                UsePercent = percentage;
            }

            MountedOn = parts[5];
        }
    }

    public static IEnumerable<DriveInfo> Parse(string commandResult)
    {
        return commandResult
            .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
            .Select(line => new DriveInfo(line))
            .ToList();
    }
}
