/*
 * Stand-in for the package Monq.Plugins.Abstractions, the host agent's plugin contract (the plugin
 * maker's own package, not used here). It holds only the members that the plugin and the example
 * host call: the bootstrap and strategy interfaces, the task description and ToObject.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Monq.Plugins.Abstractions.Models;
using Newtonsoft.Json.Linq;

namespace Monq.Plugins.Abstractions
{
    /// <summary>
    /// Registers one plugin task: its description and its services.
    /// </summary>
    public interface IPluginTaskBootstrap
    {
        PluginTask PluginTask { get; }

        void RegisterServiceProvider(IServiceCollection services, IConfiguration configuration);
    }

    /// <summary>
    /// Runs one plugin task with the task's variables.
    /// </summary>
    public interface IPluginTaskStrategy
    {
        Task<IDictionary<string, object>> Run(IDictionary<string, object> variables, IEnumerable<string> securedVariables, CancellationToken cancellationToken);
    }
}

namespace Monq.Plugins.Abstractions.Models
{
    /// <summary>
    /// A task that the host can start: its name, the command that starts it and the strategy type that runs it.
    /// </summary>
    public record PluginTask(string Name, string Command, Type StrategyType);
}

namespace Monq.Plugins.Abstractions.Extensions
{
    /// <summary>
    /// Converts task variables to a typed object.
    /// </summary>
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Converts <paramref name="variables" /> through Newtonsoft.Json, so [JsonProperty] names hold.
        /// </summary>
        public static T ToObject<T>(this IDictionary<string, object> variables)
            => JObject.FromObject(variables).ToObject<T>()!;
    }
}
