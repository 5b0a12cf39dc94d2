/*
 * Carries an SSH command's output or an error message; GetErrorResult leaves Output empty, so
 * callers must check Error to tell a failure from empty output.
 */
namespace Agent.Plugins.NodeInfo.Models;

/// <summary>
/// SSH-command result.
/// </summary>
public class SshResult
{
    public string Output { get; init; } = string.Empty;

    public string? Error { get; init; }

    public SshResult()
    {
    }

    public SshResult(string output, string? error = null)
    {
        Output = output;
        Error = error;
    }

    /// <summary>
    /// Gets \'Error\' instance.
    /// </summary>
    public static SshResult GetErrorResult(string error)
        => new() { Error = error };
}
