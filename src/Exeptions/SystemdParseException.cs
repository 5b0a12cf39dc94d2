/*
 * Raised when a systemd listing line cannot be parsed; it carries only a message.
 */
using System;

namespace Agent.Plugins.NodeInfo.Exeptions;

/// <summary>
/// Thrown when something is wrong with parsing systemd output.
/// </summary>
public class SystemdParseException : Exception
{
    public SystemdParseException(string message) : base(message)
    {
    }
}
