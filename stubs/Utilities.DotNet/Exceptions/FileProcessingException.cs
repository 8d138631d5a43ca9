// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.

namespace Utilities.DotNet.Exceptions;

/// <summary>
/// Error found while processing the contents of a file, with the file and line where it was found
/// when they are known.
/// </summary>
public class FileProcessingException : Exception
{
    /// <summary>
    /// Creates the exception for <paramref name="filePath"/> (null when not known) at
    /// <paramref name="lineNumber"/> (0 when not known).
    /// </summary>
    public FileProcessingException(string message, string? filePath = null, int lineNumber = 0, Exception? innerException = null)
        : base(message, innerException)
    {
        FilePath = filePath;
        LineNumber = lineNumber;
    }

    /// <summary>
    /// Path of the file, or null when not known.
    /// </summary>
    public string? FilePath { get; }

    /// <summary>
    /// Line of the file (from 1), or 0 when not known.
    /// </summary>
    public int LineNumber { get; }

    public override string Message
    {
        get
        {
            string location = (FilePath, LineNumber) switch
            {
                (null or "", 0) => string.Empty,
                (null or "", _) => $" (line {LineNumber})",
                (_, 0) => $" (file '{FilePath}')",
                _ => $" (file '{FilePath}', line {LineNumber})",
            };
            return base.Message + location;
        }
    }
}
