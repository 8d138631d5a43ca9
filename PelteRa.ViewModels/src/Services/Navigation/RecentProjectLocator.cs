using System.IO;

namespace PelteRa.ViewModels.Services.Navigation;

/// <summary>
/// Finds, among the locally recorded recent projects, one that probably corresponds to a given
/// project name or document id — by name first, then by document id — so it can be offered
/// for opening.
/// </summary>
public static class RecentProjectLocator
{
    /// <summary>
    /// Only this exact stem carries no identity of its own and may be displaced by the name of
    /// the directory that holds the project file; every other stem is the project's name.
    /// </summary>
    private const string GENERIC_PROJECT_NAME = "Model";

    private const string DOCUMENT_EXTENSION = ".strdoc";

    /// <summary>
    /// The document id is looked for near the start of the file, so a modest header read
    /// suffices and avoids loading whole documents.
    /// </summary>
    private const int HEADER_LENGTH = 512;

    /// <returns>The best candidate project file, or null when nothing verifiable is found.</returns>
    public static string? Locate(IEnumerable<string> recentProjects, string? projectNameHint, Guid documentId)
    {
        var candidates = (recentProjects ?? Enumerable.Empty<string>()).Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path)).ToList();

        return MatchByName(candidates, projectNameHint) ?? MatchByDocument(candidates, documentId);
    }

    public static string NameOf(string projectFilePath)
    {
        // A file that is named "Model" or has a blank stem takes its directory's name, so
        // "C:\Work\Bridge\Model.gbx" reads as "Bridge".
        var name = Path.GetFileNameWithoutExtension(projectFilePath) ?? string.Empty;
        if (!IsGenericName(name))
        {
            return name;
        }

        // The owning directory's name replaces only the generic "Model" stem.
        var directory = Path.GetDirectoryName(projectFilePath)?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) ?? string.Empty;
        var owner = Path.GetFileName(directory);

        // At a root such as "C:\Model.gbx" there is no owner directory name, so the stem is kept.
        return owner.Length > 0 ? owner : name;
    }

    private static string? MatchByName(IReadOnlyList<string> candidates, string? projectNameHint)
    {
        if (string.IsNullOrWhiteSpace(projectNameHint))
        {
            return null;
        }

        var hint = projectNameHint.Trim();

        // The second pass lets a hint that equals a file's own stem still match, but never for a
        // generic stem, which would match every "Model" project.
        return candidates.FirstOrDefault(path => Same(NameOf(path), hint))
               ?? candidates.FirstOrDefault(path => !IsGenericName(Path.GetFileNameWithoutExtension(path)) && Same(Path.GetFileNameWithoutExtension(path), hint));
    }

    private static string? MatchByDocument(IReadOnlyList<string> candidates, Guid documentId)
    {
        if (documentId == Guid.Empty)
        {
            return null;
        }

        // Documents are searched in the project's directory and all its subdirectories.
        var id = documentId.ToString("D");

        foreach (var candidate in candidates)
        {
            var directory = Path.GetDirectoryName(candidate);
            if (string.IsNullOrEmpty(directory))
            {
                continue;
            }

            try
            {
                // Enumeration is lazy, so the first candidate whose tree holds the id wins, and an
                // exception partway through abandons only that candidate.
                foreach (var document in Directory.EnumerateFiles(directory, $"*{DOCUMENT_EXTENSION}", SearchOption.AllDirectories))
                {
                    if (DeclaresDocument(document, id))
                    {
                        return candidate;
                    }
                }
            }
            catch (Exception)
            {
                // An unreadable directory tree just moves on to the next candidate.
            }
        }

        return null;
    }

    private static bool DeclaresDocument(string documentPath, string documentId)
    {
        try
        {
            using var reader = new StreamReader(documentPath);
            var buffer = new char[HEADER_LENGTH];
            var read = reader.Read(buffer, 0, buffer.Length);

            // A match only means the id text appears in the first 512 characters; it does not
            // parse the document.
            return read > 0 && new string(buffer, 0, read).Contains(documentId, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static bool IsGenericName(string? name) => string.IsNullOrWhiteSpace(name) || Same(name, GENERIC_PROJECT_NAME);

    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
