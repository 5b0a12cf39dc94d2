/*
 * Exception for failures while reading shell output, carrying only a message.
 */
using System;

namespace Agent.Plugins.NodeInfo.Exeptions;

/// <summary>
/// Thrown when something is wrong with console reading.
/// </summary>
public class ShellProcessException : Exception
{
    public ShellProcessException(string message) : base(message)
    {
    }
}
