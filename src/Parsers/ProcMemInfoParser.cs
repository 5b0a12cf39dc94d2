/*
 * Extracts "Name: number kB" lines from meminfo-style text into category and value pairs, using a
 * single multiline regex.
 */
using System.Text.RegularExpressions;

namespace Agent.Plugins.NodeInfo.Parsers;

internal static partial class ProcMemInfoParser
{
    private static readonly Regex _lineRegex = LinesRegex();

    public readonly struct MemoryUsageData
    {
        public string Category { get; }
        public long Value { get; }

        public MemoryUsageData(string category, long value)
        {
            Category = category;
            Value = value;
        }
    }

    public static IEnumerable<MemoryUsageData> Parse(string meminfo)
    {
        return _lineRegex
            .Matches(meminfo)
            .Select(x => new MemoryUsageData(x.Groups["category"].Value, long.Parse(x.Groups["value"].Value)))
            .ToList();
    }

    /// <summary>
    /// Multiline lets ^ match at every line start. A line without the " kB" suffix, such as
    /// "HugePages_Total:       0", does not match and is left out. Value keeps the number as
    /// written, in kB.
    /// </summary>
    [GeneratedRegex(@"^(?<category>[^:]+):\s+(?<value>\d+) kB", RegexOptions.Multiline | RegexOptions.Compiled)]
    private static partial Regex LinesRegex();
}
