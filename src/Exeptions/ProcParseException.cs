/*
 * Exception raised when /proc content cannot be parsed, carrying only a message.
 */
using System;

namespace Agent.Plugins.NodeInfo.Exeptions;

/// <summary>
/// Thrown when something is wrong with proc file parsing.
/// </summary>
public class ProcParseException : Exception
{
    public ProcParseException(string message) : base(message)
    {
    }
}
