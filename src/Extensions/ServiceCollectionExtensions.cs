/*
 * Registers the plugin's validators and Linux services in a Microsoft dependency injection
 * container and returns the same collection, so calls can be chained.
 */
using Agent.Plugins.NodeInfo.Models.Configs;
using Agent.Plugins.NodeInfo.Parsers;
using Agent.Plugins.NodeInfo.Services;
using Agent.Plugins.NodeInfo.Services.Implementation;
using Agent.Plugins.NodeInfo.Services.Implementation.Collectors;
using Agent.Plugins.NodeInfo.SystemdServices;
using Agent.Plugins.NodeInfo.SystemdServices.Implementation;
using Agent.Plugins.NodeInfo.Validators;
using FluentValidation;
using Microsoft.Extensions.DependencyInjection;

namespace Agent.Plugins.NodeInfo.Extensions;

/// <summary>
/// Contains functions for initializing packages.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers validators.
    /// </summary>
    /// <param name="services">Service collection.</param>
    public static IServiceCollection AddValidators(this IServiceCollection services)
    {
        // The validation service is created once per container, while each scope gets its own
        // validator instances.
        services.AddSingleton<ITaskParametersValidationService, TaskParametersValidationService>();

        services.AddScoped<IValidator<SshConfig>, SshConfigValidator>();
        services.AddScoped<IValidator<ScrapeConfigWithCategories>, ScrapeConfigWithCategoriesValidator>();

        return services;
    }

    /// <summary>
    /// Add specified services for Linux system.
    /// </summary>
    public static IServiceCollection AddLinuxServices(this IServiceCollection services)
    {
        // All eight collectors share the ISystemMetricCollector interface, so resolving
        // IEnumerable<ISystemMetricCollector> returns every one in this order, while resolving the
        // single interface returns the last, LinuxServiceCollector.
        services.AddSingleton<ISystemMetricCollector, LinuxCpuUsageCollector>();
        services.AddSingleton<ISystemMetricCollector, LinuxDiskInfoCollector>();
        services.AddSingleton<ISystemMetricCollector, LinuxFileSystemInfoCollector>();
        services.AddSingleton<ISystemMetricCollector, LinuxMemoryUsageCollector>();
        services.AddSingleton<ISystemMetricCollector, LinuxNetworkInfoCollector>();
        services.AddSingleton<ISystemMetricCollector, LinuxOsInfoCollector>();
        services.AddSingleton<ISystemMetricCollector, LinuxProcessCollector>();
        services.AddSingleton<ISystemMetricCollector, LinuxServiceCollector>();

        // The systemd service and command provider are singletons, created once and shared for the
        // container's lifetime, like the collectors.
        services.AddSingleton<ISystemdService, SystemdService>();

        services.AddSingleton<ISystemCommandProvider, SystemCommandProvider>();

        services.AddShellProvider();

        return services;
    }
}
