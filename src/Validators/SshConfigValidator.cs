/*
 * Validates SSH settings: host and username must be non-empty, and at least one of private key,
 * private key path or password must be given; any failure reports the single credentials message.
 */
using Agent.Plugins.NodeInfo.Models.Configs;
using FluentValidation;

namespace Agent.Plugins.NodeInfo.Validators;

internal class SshConfigValidator : AbstractValidator<SshConfig>
{
    public SshConfigValidator()
    {
        RuleFor(config => config)
            .Must(config => !string.IsNullOrEmpty(config.Host) &&
                            !string.IsNullOrEmpty(config.Username) &&
                            (!string.IsNullOrEmpty(config.PrivateKey) ||
                             !string.IsNullOrEmpty(config.PrivateKeyPath) ||
                             !string.IsNullOrEmpty(config.Password)))
            .WithMessage("You should configure settings with privateKey, privateKeyPath or password.");
    }
}
