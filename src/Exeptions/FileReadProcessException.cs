/*
 * Exception raised when reading a file fails; it carries only a message.
 */
using System;

namespace Agent.Plugins.NodeInfo.Exeptions;

/// <summary>
/// Thrown when something is wrong with file reading.
/// </summary>
public class FileReadProcessException : Exception
{
    public FileReadProcessException(string message)
        : base(message)
    {
    }
}
