using System.Globalization;
using Newtonsoft.Json;
using NodeInfo.Example;

namespace Agent.Plugins.NodeInfo.Tests;

/// <summary>
/// Runs a task through the example host, as its Program does, and reads the metric lines.
/// </summary>
internal static class Plugin
{
    public static Task<IList<string>> Run(string command, string variablesJson)
        => PluginHost.Run(command, JsonConvert.DeserializeObject<Dictionary<string, object>>(variablesJson)!, _ => { });

    public static List<string> Lines(this IEnumerable<string> lines, string name)
        => lines.Where(line => line.StartsWith(name + "{")).ToList();

    public static double Value(string line)
        => double.Parse(line.Split(' ')[^2], CultureInfo.InvariantCulture);

    /// <summary>
    /// The line without its timestamp.
    /// </summary>
    public static string WithoutTime(string line) => line[..line.LastIndexOf(' ')];
}
