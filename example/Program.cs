/*
 * Example host: runs one NodeInfo task and prints its metric lines to stdout, its log to stderr.
 * Usage: dotnet run --project example -- nodeInfoLocal|nodeInfoRemote <variables.json>
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using NodeInfo.Example;

if (args.Length != 2)
{
    Console.Error.WriteLine("Usage: NodeInfo.Example nodeInfoLocal|nodeInfoRemote <variables.json>");
    return 2;
}

try
{
    var variables = JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(args[1]))!;
    var lines = await PluginHost.Run(args[0], variables,
        logging => logging.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace));

    foreach (var line in lines)
    {
        Console.WriteLine(line);
    }

    return 0;
}
catch (Exception e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}
