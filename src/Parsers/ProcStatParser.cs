using System.Text.RegularExpressions;

namespace Agent.Plugins.NodeInfo.Parsers;

internal static partial class ProcStatParser
{
    private static readonly Regex _lineRegex = LinesRegex();

    /// <summary>
    /// The per-CPU time columns of /proc/stat, in their order.
    /// </summary>
    public static readonly string[] Modes = ["user", "nice", "system", "idle", "iowait", "irq", "softirq", "steal"];

    public readonly struct CpuTimeData
    {
        public string Cpu { get; }
        public string Mode { get; }

        /// <summary>
        /// Time spent in the mode, in USER_HZ ticks.
        /// </summary>
        public long Ticks { get; }

        public CpuTimeData(string cpu, string mode, long ticks)
        {
            Cpu = cpu;
            Mode = mode;
            Ticks = ticks;
        }
    }

    /// <summary>
    /// Parses the per-CPU lines "cpuN user nice system idle iowait irq softirq steal ..."; the summed "cpu" line is skipped.
    /// </summary>
    public static IEnumerable<CpuTimeData> Parse(string stat)
    {
        return _lineRegex
            .Matches(stat)
            .SelectMany(x => Modes.Select(mode => new CpuTimeData(x.Groups["cpu"].Value, mode, long.Parse(x.Groups[mode].Value))))
            .ToList();
    }

    [GeneratedRegex(@"^cpu(?<cpu>\d+) +(?<user>\d+) +(?<nice>\d+) +(?<system>\d+) +(?<idle>\d+) +(?<iowait>\d+) +(?<irq>\d+) +(?<softirq>\d+) +(?<steal>\d+)", RegexOptions.Multiline | RegexOptions.Compiled)]
    private static partial Regex LinesRegex();
}
