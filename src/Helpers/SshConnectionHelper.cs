/*
 * Builds SSH.NET authentication methods from an SshConfig, either from a private key or from a
 * user name and password. Both methods return null for a null config. Failures while loading a key
 * are rewrapped as SshException with a message that names the cause.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Agent.Plugins.NodeInfo.Models.Configs;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Agent.Plugins.NodeInfo.Helpers;

internal static class SshConnectionHelper
{
    /// <summary>
    /// Gets <see cref="PrivateKeyAuthenticationMethod"/> object.
    /// </summary>
    /// <returns>Null, if ssh config is null.</returns>
    public static PrivateKeyAuthenticationMethod? GetAuthMethodByPrivateKey(SshConfig? config)
    {
        if (config is null)
        {
            return null;
        }

        PrivateKeyFile? keyFile = null;

        try
        {
            // Inline key text takes priority over the key path; with neither set, the method
            // returns null, the same as for a null config.
            if (!string.IsNullOrEmpty(config.PrivateKey))
            {
                // The key text is wrapped as UTF-8 bytes in a stream that is disposed when this
                // block ends, after PrivateKeyFile has read it.
                using var keyStream = new MemoryStream(Encoding.UTF8.GetBytes(config.PrivateKey));
                keyFile = new PrivateKeyFile(keyStream);
            }
            else if (!string.IsNullOrEmpty(config.PrivateKeyPath))
            {
                keyFile = new PrivateKeyFile(config.PrivateKeyPath);
            }
            else
            {
                return null;
            }
        }
        catch (SshPassPhraseNullOrEmptyException exception)
        {
            // The passphrase and decryption handlers must stay ahead of the general Exception
            // handler, which would otherwise take those errors too.
            throw new SshException("A password is required for private key: " + exception.Message);
        }
        catch (CryptographicException exception)
        {
            throw new SshException(
                "Private key decrypt error: Error occur while decrypt your private key. You should convert key to RSA in file with PEM format. Windows CNG API skip this check unlike OpenSSL in Linux. " +
                exception.Message);
        }
        catch (Exception exception)
        {
            throw new SshException("Private key load error: " + exception.Message);
        }

        if (keyFile is null)
        {
            throw new ArgumentException("Invalid privateKey or wrong path to privateKey.");
        }

        return new PrivateKeyAuthenticationMethod(config.Username, keyFile);
    }

    /// <summary>
    /// Gets <see cref="PasswordAuthenticationMethod"/> object.
    /// </summary>
    /// <returns>Null, if ssh config is null.</returns>
    public static PasswordAuthenticationMethod? GetAuthMethodByUserPassword(SshConfig? config)
    {
        if (config is null)
        {
            return null;
        }

        // Unlike the key method, a present config with an empty password is an error rather than
        // null.
        if (string.IsNullOrEmpty(config.Password))
        {
            throw new ArgumentException("Invalid password.");
        }

        return new PasswordAuthenticationMethod(config.Username, config.Password);
    }
}
