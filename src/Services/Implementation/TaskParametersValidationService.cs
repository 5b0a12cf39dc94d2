/*
 * Checks parsed task parameters: one method is a null check, and two pass the SSH and scrape
 * settings to FluentValidation validators; each method reports failure only by throwing.
 */
using Agent.Plugins.NodeInfo.Models;
using Agent.Plugins.NodeInfo.Models.Configs;
using FluentValidation;

namespace Agent.Plugins.NodeInfo.Services.Implementation;

internal class TaskParametersValidationService : ITaskParametersValidationService
{
    private readonly IValidator<SshConfig> _sshConfigValidator;
    private readonly IValidator<ScrapeConfigWithCategories> _scrapeConfigValidator;

    public TaskParametersValidationService(
        IValidator<SshConfig> sshConfigValidator,
        IValidator<ScrapeConfigWithCategories> scrapeConfigValidator)
    {
        _sshConfigValidator = sshConfigValidator;
        _scrapeConfigValidator = scrapeConfigValidator;
    }

    public void ValidateConvertaionToTaskParameters(TaskParameters? taskParameters, IDictionary<string, object> variables)
    {
        if (taskParameters is null)
        {
            // The message lists the keys that were given, such as "a, b", to show which variables
            // failed to convert.
            throw new ArgumentException("Task variables could not be converted to task parameters: " + string.Join(", ", variables.Keys));
        }
    }

    /// <summary>
    /// A null config is replaced by an empty one, so null and empty configs are judged by the same
    /// rules; the SSH method below does the same.
    /// </summary>
    public void ValidateScrapeConfig(ScrapeConfigWithCategories? scrapeConfig)
        => _scrapeConfigValidator.ValidateAndThrow(scrapeConfig ?? new ScrapeConfigWithCategories());

    public void ValidateSshConfig(SshConfig? sshConfig)
        => _sshConfigValidator.ValidateAndThrow(sshConfig ?? new SshConfig());
}
