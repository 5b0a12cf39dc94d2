/*
 * Validates a scrape config by requiring that at least one of the eight metric categories is set;
 * a config with every category null fails with a single message.
 */
using Agent.Plugins.NodeInfo.Models.Configs;
using FluentValidation;

namespace Agent.Plugins.NodeInfo.Validators;

internal class ScrapeConfigWithCategoriesValidator : AbstractValidator<ScrapeConfigWithCategories>
{
    public ScrapeConfigWithCategoriesValidator()
    {
        RuleFor(config => config).Must(config => config.ScrapeCpu != null ||
                config.ScrapeDisk != null ||
                config.ScrapeNetwork != null ||
                config.ScrapeProcesses != null ||
                config.ScrapeFileSystem != null ||
                config.ScrapeMemory != null ||
                config.ScrapeOsInfo != null ||
                config.ScrapeServices != null)
            .WithMessage("Specify at least one metrics category.");
    }
}
