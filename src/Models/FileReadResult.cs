/*
 * Carries text read from a file or an error message; Output defaults to an empty string, so an
 * error result never has a null Output.
 */
namespace Agent.Plugins.NodeInfo.Models;

/// <summary>
/// Command result of reading a file.
/// </summary>
public class FileReadResult
{
    public string Output { get; init; } = string.Empty;

    public string? Error { get; init; }

    public FileReadResult()
    {
    }

    public FileReadResult(string output, string? error = null)
    {
        Output = output;
        Error = error;
    }

    /// <summary>
    /// Gets <paramref name="error" /> instance.
    /// </summary>
    public static FileReadResult GetErrorResult(string error)
        => new() { Error = error };
}
