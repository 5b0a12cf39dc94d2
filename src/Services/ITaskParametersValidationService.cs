using Agent.Plugins.NodeInfo.Models;
using Agent.Plugins.NodeInfo.Models.Configs;

namespace Agent.Plugins.NodeInfo.Services;

/// <summary>
/// Validates the task parameters.
/// </summary>
public interface ITaskParametersValidationService
{
    /// <summary>
    /// Throws when <paramref name="variables" /> gave no task parameters.
    /// </summary>
    void ValidateConvertaionToTaskParameters(TaskParameters? taskParameters, IDictionary<string, object> variables);

    /// <summary>
    /// Throws a validation exception when no metrics category is configured.
    /// </summary>
    void ValidateScrapeConfig(ScrapeConfigWithCategories? scrapeConfig);

    /// <summary>
    /// Throws a validation exception when the SSH settings are incomplete.
    /// </summary>
    void ValidateSshConfig(SshConfig? sshConfig);
}
