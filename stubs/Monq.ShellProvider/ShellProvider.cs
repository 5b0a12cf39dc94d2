/*
 * Stand-in for the package Monq.ShellProvider (the plugin maker's own package, not used here). It
 * holds only the members that the plugin calls: IShellProvider.Process really runs "shell -c
 * command" with the given environment and returns its standard output and error.
 */
using System.Diagnostics;
using Monq.ShellProvider.Models;
using Monq.ShellProvider.Services;

namespace Monq.ShellProvider.Models
{
    /// <summary>
    /// Output and error text of a shell command.
    /// </summary>
    public class ShellResult
    {
        public string Output { get; init; } = string.Empty;

        public string Error { get; init; } = string.Empty;
    }
}

namespace Monq.ShellProvider.Services
{
    /// <summary>
    /// Runs shell commands.
    /// </summary>
    public interface IShellProvider
    {
        Task<ShellResult> Process(string shell, string command, IDictionary<string, string> environment, CancellationToken cancellationToken);
    }

    internal class ShellProvider : IShellProvider
    {
        public async Task<ShellResult> Process(string shell, string command, IDictionary<string, string> environment, CancellationToken cancellationToken)
        {
            var startInfo = new ProcessStartInfo(shell)
            {
                ArgumentList = { "-c", command },
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            foreach (var variable in environment)
            {
                startInfo.Environment[variable.Key] = variable.Value;
            }

            using var process = System.Diagnostics.Process.Start(startInfo)!;
            var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var error = process.StandardError.ReadToEndAsync(cancellationToken);

            try
            {
                await process.WaitForExitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                process.Kill(true);
                throw;
            }

            return new ShellResult { Output = await output, Error = await error };
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    /// <summary>
    /// Registers the shell provider.
    /// </summary>
    public static class ShellProviderServiceCollectionExtensions
    {
        public static IServiceCollection AddShellProvider(this IServiceCollection services)
            => services.AddSingleton<IShellProvider, ShellProvider>();
    }
}
