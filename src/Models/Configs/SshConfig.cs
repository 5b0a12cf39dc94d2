namespace Agent.Plugins.NodeInfo.Models.Configs;

/// <summary>
/// SSH connection configuration.
/// </summary>
public class SshConfig
{
    /// <summary>
    /// Optional port: 22 by default.
    /// </summary>
    public int? Port { get; set; }

    /// <summary>
    /// Target host.
    /// </summary>
    public string Host { get; set; } = string.Empty;

    /// <summary>
    /// Login username.
    /// </summary>
    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// Login password with using asymmetric authentication type.
    /// </summary>
    public string Password { get; set; } = string.Empty;

    /// <summary>
    /// Private key data.
    /// </summary>
    public string PrivateKey { get; set; } = string.Empty;

    /// <summary>
    /// Absolute path to private key.
    /// </summary>
    public string PrivateKeyPath { get; set; } = string.Empty;
}
