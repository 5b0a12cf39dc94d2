/*
 * Exception for failures of an SSH command, carrying only a message text.
 */
using System;

namespace Agent.Plugins.NodeInfo.Exeptions;

/// <summary>
/// Thrown when something is wrong with ssh command.
/// </summary>
public class SshProcessException : Exception
{
    public SshProcessException(string message) : base(message)
    {
    }
}
