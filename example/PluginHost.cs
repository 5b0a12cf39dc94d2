/*
 * Does the host agent's part for one task: loads the plugin assembly, picks the bootstrap whose
 * command matches, registers its services in a new container with logging and an empty
 * configuration, resolves the task's strategy and runs it.
 */
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Monq.Plugins.Abstractions;

namespace NodeInfo.Example;

/// <summary>
/// Runs a plugin task as the host agent does.
/// </summary>
public static class PluginHost
{
    private const string PluginAssemblyName = "Agent.Plugins.NodeInfo";

    /// <summary>
    /// Runs the task started by <paramref name="command" /> and returns its metric lines.
    /// </summary>
    public static async Task<IList<string>> Run(string command, IDictionary<string, object> variables,
        Action<ILoggingBuilder> configureLogging, CancellationToken cancellationToken = default)
    {
        var bootstrap = Assembly.Load(PluginAssemblyName).GetTypes()
            .Where(type => type.IsClass && typeof(IPluginTaskBootstrap).IsAssignableFrom(type))
            .Select(type => (IPluginTaskBootstrap)Activator.CreateInstance(type)!)
            .FirstOrDefault(x => x.PluginTask.Command == command)
            ?? throw new ArgumentException($"No plugin task has the command '{command}'.");

        var services = new ServiceCollection().AddLogging(configureLogging);
        bootstrap.RegisterServiceProvider(services, new ConfigurationBuilder().Build());
        using var provider = services.BuildServiceProvider();

        var strategy = (IPluginTaskStrategy)provider.GetRequiredService(bootstrap.PluginTask.StrategyType);
        var result = await strategy.Run(variables, [], cancellationToken);

        return ((IEnumerable<string>)result["metrics"]).Select(line => line.TrimEnd()).ToList();
    }
}
