/*
 * Parses mount-table text, one mount per line, into MountInfo values holding device, mount point,
 * filesystem type and options.
 */
namespace Agent.Plugins.NodeInfo.Parsers;

internal static class ProcMountsParser
{
    public readonly struct MountInfo
    {
        public string Device { get; }
        public string MountPoint { get; }
        public string FsType { get; }
        public string[] MountOptions { get; }

        public MountInfo(string rawLine)
        {
            var parts = rawLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            Device = parts[0];
            MountPoint = parts[1];
            FsType = parts[2];
            // Only the first four space-separated fields are read. For example, "rw,relatime"
            // becomes ["rw", "relatime"], and a line with fewer than four fields throws.
            MountOptions = parts[3].Split(',', StringSplitOptions.RemoveEmptyEntries);
        }
    }

    public static IEnumerable<MountInfo> Parse(string mounts)
    {
        return mounts
            .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
            .Select(line => new MountInfo(line))
            .ToList();
    }
}
