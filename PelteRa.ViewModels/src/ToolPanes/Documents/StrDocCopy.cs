using System;
using System.IO;
using System.Linq;
using PelteRa.Assessment.Core;
using PelteRa.ViewModels.Utils;

namespace PelteRa.ViewModels.ToolPanes.Documents;

/// <summary>
/// Copies a structured document file on disk as a separate document (Duplicate / Paste in the
/// Project Explorer).
/// </summary>
public static class StrDocCopy
{
    /// <summary>
    /// Path in <paramref name="targetDirectory"/> for a copy of <paramref name="sourcePath"/>: the
    /// source's name when it is free there, else "name (n)" with the same extension.
    /// </summary>
    public static string SuggestCopyPath(string sourcePath, string targetDirectory)
    {
        string extension = Path.GetExtension(sourcePath);
        var existingNames = Directory.EnumerateFileSystemEntries(targetDirectory)
                                     .Select(path => string.Equals(Path.GetExtension(path), extension, StringComparison.OrdinalIgnoreCase) ? Path.GetFileNameWithoutExtension(path) : Path.GetFileName(path));
        string name = NameHelper.SuggestUniqueName(Path.GetFileNameWithoutExtension(sourcePath), existingNames);
        return Path.Combine(targetDirectory, name + extension);
    }

    /// <summary>
    /// Copies the file and gives the copy a new document id, so the project never holds two
    /// documents with the same id. Fails when the target already exists.
    /// </summary>
    public static void DuplicateFile(string sourcePath, string targetPath)
    {
        File.Copy(sourcePath, targetPath, overwrite: false);
        try
        {
            StrDocXmlEditor.RegenerateDocumentId(targetPath);
        }
        catch
        {
            // A copy that keeps the source's id is not left behind.
            File.Delete(targetPath);
            throw;
        }
    }
}
