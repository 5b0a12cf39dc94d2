/*
 * Registers the local variant of the NodeInfo plugin. The PluginTask property pairs the display
 * name and command key with the strategy type. RegisterServiceProvider adds that strategy, the
 * metrics, proc-reading and host-name services, the validators and the Linux services to the
 * container, so the strategy's constructor dependencies can be resolved.
 */
using Agent.Plugins.NodeInfo.Extensions;
using Agent.Plugins.NodeInfo.Services;
using Agent.Plugins.NodeInfo.Services.Implementation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Monq.Plugins.Abstractions;
using Monq.Plugins.Abstractions.Models;

namespace Agent.Plugins.NodeInfo;

/// <summary>
/// Регистрация плагина NodeInfo
/// </summary>
public sealed class PluginTaskBootstrapLocalNodeInfo : IPluginTaskBootstrap
{
    private const string Name = "NodeInfo Local";
    private const string Command = "nodeInfoLocal";

    /// <summary>
    /// Информация о плагине
    /// </summary>
    public PluginTask PluginTask => new(Name, Command, typeof(PluginTaskStrategyLocalNodeInfo));

    /// <summary>
    /// Метод вызываемый для регистрации сервисов DI контейнера
    /// </summary>
    /// <param name="services">Сервис</param>
    /// <param name="configuration">Конфигурация</param>
    public void RegisterServiceProvider(IServiceCollection services, IConfiguration configuration)
    {
        // Transient lifetime gives every resolution a new instance, so nothing held in these
        // services carries over between task runs.
        services.AddTransient<PluginTaskStrategyLocalNodeInfo>();
        services.AddTransient<IMetricsService, MetricsService>();
        services.AddTransient<IProcReadService, ProcReadService>();
        services.AddTransient<IHostNameProvider, HostNameProvider>();

        services.AddValidators();
        services.AddLinuxServices();
    }
}
