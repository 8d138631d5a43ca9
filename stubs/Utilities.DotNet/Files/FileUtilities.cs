// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.

namespace Utilities.DotNet.Files;

/// <summary>
/// Helpers for files.
/// </summary>
public static class FileUtilities
{
    /// <summary>
    /// Makes sure a file can be written at <paramref name="filePath"/>: creates the folders on its path
    /// that do not exist yet.
    /// </summary>
    public static void EnsureFilePathIsAvailable(this string filePath)
    {
        string? directory = Path.GetDirectoryName(Path.GetFullPath(filePath));
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }
}
