using System;

namespace PelteRa.Assessment.Core.Versioning;

/// <summary>
/// The set of files a baseline covers. An unrecognised token is kept as it is and
/// never taken to mean the whole project.
/// </summary>
public sealed record BaselineScope
{
    public const string ProjectToken = "project";
    public const string FolderTokenPrefix = "folder:";

    /// <summary>
    /// Shared instance returned for empty, whitespace and "project" tokens.
    /// </summary>
    public static BaselineScope WholeProject { get; } = new(null, ProjectToken, true);

    private BaselineScope(string? folderPath, string token, bool isRecognised)
    {
        FolderPath = folderPath;
        Token = token;
        IsRecognised = isRecognised;
    }

    public static BaselineScope Folder(string relativeFolderPath)
    {
        var folder = NormalizeFolder(relativeFolderPath);
        // A folder path that normalises to empty, such as "/" or ".", means the whole project.
        return folder.Length == 0
            ? WholeProject
            : new BaselineScope(folder, FolderTokenPrefix + folder, true);
    }

    public static BaselineScope Parse(string? token)
    {
        // A missing token means the whole project.
        if (string.IsNullOrWhiteSpace(token))
        {
            return WholeProject;
        }

        var value = token.Trim();
        // Matched case-insensitively after trimming, so " Project " is accepted.
        if (string.Equals(value, ProjectToken, StringComparison.OrdinalIgnoreCase))
        {
            return WholeProject;
        }

        if (value.StartsWith(FolderTokenPrefix, StringComparison.OrdinalIgnoreCase))
        {
            // The text after the prefix is normalised, so "folder:/src/" becomes "folder:src".
            return Folder(value[FolderTokenPrefix.Length..]);
        }

        // Unrecognised, so callers must refuse rather than falling through to "everything".
        return new BaselineScope(null, value, false);
    }

    /// <summary>The covered folder; null when the baseline covers the whole project.</summary>
    public string? FolderPath { get; }

    /// <summary>The serialisable form.</summary>
    public string Token { get; }

    public bool IsRecognised { get; }

    public bool IsWholeProject => IsRecognised && FolderPath is null;

    public string Description => IsRecognised
        ? FolderPath is null ? "Whole project" : "Folder: " + FolderPath
        : Token;

    /// <summary>
    /// An unrecognised scope also has a null FolderPath and so contains every file; check
    /// IsRecognised first.
    /// </summary>
    public bool Contains(string relativeFilePath)
    {
        if (FolderPath is null)
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(relativeFilePath))
        {
            return false;
        }

        var file = relativeFilePath.Replace('\\', '/').TrimStart('/');
        // The trailing slash stops "src" matching "srcx/a.cs"; a file equal to the folder name
        // itself is not contained.
        return file.StartsWith(FolderPath + "/", StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeFolder(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        // Example: " \docs\api\ " becomes "docs/api".
        var normalized = path.Replace('\\', '/').Trim().Trim('/');
        return normalized == "." ? string.Empty : normalized;
    }
}
