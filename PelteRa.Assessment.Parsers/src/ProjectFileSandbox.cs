using System.Text.RegularExpressions;

namespace PelteRa.Assessment.Parsers;

/// <summary>Guarded, project-folder-confined file access for file-editing tools. Every supplied path
/// goes through <see cref="Resolve"/>: paths that resolve outside the project are rejected, so a caller
/// can never touch anything outside its project. Writes go through a temp file and never create
/// directories above the project root.</summary>
public static class ProjectFileSandbox
{
    private static readonly HashSet<string> IgnoredDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", ".vs", "bin", "obj", "node_modules", BackupDirName
    };

    /// <summary>Per-project backup folder.</summary>
    public const string BackupDirName = ".ai-backups";

    /// <summary>Resolves <paramref name="relativePath"/> under <paramref name="projectRoot"/>; throws
    /// <see cref="ArgumentException"/> for anything that resolves outside the project.</summary>
    public static string Resolve(string projectRoot, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(projectRoot))
            throw new ArgumentException("Project root is required.", nameof(projectRoot));
        if (string.IsNullOrWhiteSpace(relativePath))
            throw new ArgumentException("A file path is required.", nameof(relativePath));

        // Trimming the trailing separator lets IsInside append exactly one separator when testing
        // the prefix.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(projectRoot));
        // GetFullPath collapses ".." segments, and an absolute relativePath replaces root in
        // Combine, so the check must run on this result.
        var full = Path.GetFullPath(Path.Combine(root, relativePath));
        if (!IsInside(root, full))
            throw new ArgumentException($"Path '{relativePath}' resolves outside the project and was refused.", nameof(relativePath));
        return full;
    }

    /// <summary>True when <paramref name="relativePath"/> is a safe, project-confined target.</summary>
    public static bool TryResolve(string projectRoot, string relativePath, out string fullPath)
    {
        // Any exception, including a null or blank argument, becomes false with an empty path.
        try { fullPath = Resolve(projectRoot, relativePath); return true; }
        catch { fullPath = string.Empty; return false; }
    }

    public static bool IsInside(string projectRoot, string fullPath)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(projectRoot));
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(fullPath));
        var cmp = PathComparison;
        // Appending the separator stops "C:\proj2" from counting as inside "C:\proj"; the root
        // itself counts as inside.
        return string.Equals(root, full, cmp) || full.StartsWith(root + Path.DirectorySeparatorChar, cmp);
    }

    /// <summary>
    /// Windows paths compare case-insensitively, other systems case-sensitively.
    /// </summary>
    private static StringComparison PathComparison =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>Project-relative file listing (sorted, forward slashes), skipping noise directories plus
    /// <paramref name="extraExcludes"/>.</summary>
    public static IReadOnlyList<string> ListFiles(string projectRoot, IReadOnlyCollection<string>? extraExcludes = null)
    {
        var results = new List<string>();
        if (string.IsNullOrWhiteSpace(projectRoot) || !Directory.Exists(projectRoot))
            return results;
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(projectRoot));
        var excluded = extraExcludes == null ? null
            : new HashSet<string>(extraExcludes.Select(Normalize), StringComparer.OrdinalIgnoreCase);

        void Walk(string dir)
        {
            IEnumerable<string> entries;
            try { entries = Directory.EnumerateFileSystemEntries(dir); }
            catch { return; } // unreadable directory: skip, never abort the scan
            foreach (var entry in entries)
            {
                var name = Path.GetFileName(entry);
                bool isDir;
                // An entry that vanishes or cannot be probed is skipped rather than ending the
                // walk.
                try { isDir = Directory.Exists(entry); } catch { continue; }
                if (isDir)
                {
                    // Ignored directory names match at any depth, including the backup folder.
                    if (IgnoredDirs.Contains(name)) continue;
                    // Extra excludes match whole project-relative paths after normalising to
                    // forward slashes, not bare names.
                    if (excluded != null && excluded.Contains(ToRelative(root, entry))) continue;
                    Walk(entry);
                }
                else
                {
                    var rel = ToRelative(root, entry);
                    if (excluded != null && excluded.Contains(rel)) continue;
                    results.Add(rel);
                }
            }
        }

        Walk(root);
        // Sorting case-insensitively gives the same order on every platform.
        results.Sort(StringComparer.OrdinalIgnoreCase);
        return results;
    }

    /// <summary>Writes <paramref name="content"/> to a sandbox-confined project path: backs up any
    /// existing file, then replaces it via a temp file. Creates directories only inside the project
    /// root. Returns the backup path, or null when the target did not exist.</summary>
    public static string? WriteText(string projectRoot, string relativePath, string content, System.Text.Encoding? encoding = null)
    {
        var full = Resolve(projectRoot, relativePath);
        encoding ??= new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

        var dir = Path.GetDirectoryName(full);
        // The target directory is created only after Resolve confirmed it lies inside the root.
        if (dir != null) Directory.CreateDirectory(dir);

        string? backup = null;
        // The backup is taken before the temp file is written, so a failed write still leaves a
        // copy of the old content.
        if (File.Exists(full))
            backup = BackUp(projectRoot, full);

        // A unique temp name beside the target keeps the move on the same volume and stops
        // concurrent writers colliding.
        var tmp = full + ".tmp-" + Guid.NewGuid().ToString("N");
        File.WriteAllText(tmp, content, encoding);
        // File.Move without overwrite fails if the target exists, hence the delete; between delete
        // and move the file is briefly absent.
        if (File.Exists(full)) File.Delete(full);
        File.Move(tmp, full);
        return backup;
    }

    /// <summary>Retained backups for a project-confined file — the exact
    /// <c>&lt;rel&gt;.YYYYMMDD_HHMMSS_FFF.bak</c> shape BackUp itself writes for that file (file-name prefix
    /// match alone would also surface a sibling that shares the prefix). Newest first.</summary>
    public static IReadOnlyList<string> BackupsOf(string projectRoot, string fullPath)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(projectRoot));
        // Path separators become underscores, so "a/b.txt" and "a_b.txt" share one backup prefix.
        var prefix = ToRelative(root, fullPath).Replace('/', '_').Replace('\\', '_');
        var backupDir = Path.Combine(root, BackupDirName);
        if (!Directory.Exists(backupDir)) return Array.Empty<string>();
        // The exact pattern drops siblings like "a.txt.old" whose names merely start with the
        // prefix.
        var exact = new Regex("^" + Regex.Escape(prefix) + @"\.\d{8}_\d{6}_\d{3}\.bak$");
        return Directory.EnumerateFiles(backupDir, prefix + ".*.bak")
            .Where(f => exact.IsMatch(Path.GetFileName(f)))
            .OrderByDescending(Path.GetFileName, StringComparer.Ordinal)
            .ToList();
    }

    public static string? LatestBackupOf(string projectRoot, string fullPath)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(projectRoot));
        var prefix = ToRelative(root, fullPath).Replace('/', '_').Replace('\\', '_');
        var backupDir = Path.Combine(root, BackupDirName);
        if (!Directory.Exists(backupDir)) return null;
        var exact = new Regex("^" + Regex.Escape(prefix) + @"\.\d{8}_\d{6}_\d{3}\.bak$");
        return Directory.EnumerateFiles(backupDir, prefix + ".*.bak")
            .Where(f => exact.IsMatch(Path.GetFileName(f)))
            .OrderByDescending(Path.GetFileName, StringComparer.Ordinal)
            .FirstOrDefault();
    }

    /// <summary>Copies the current file into the project's backup folder (timestamped
    /// <c>&lt;relative-path&gt;.YYYYMMDD_HHMMSS_FFF.bak</c>). Returns the backup path.</summary>
    public static string BackUp(string projectRoot, string fullPath)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(projectRoot));
        var stableName = ToRelative(root, fullPath)
            .Replace('/', '_')
            .Replace('\\', '_');
        var backupDir = Path.Combine(root, BackupDirName);
        Directory.CreateDirectory(backupDir);
        // Local time to milliseconds; two backups in the same millisecond share a name, and the
        // later overwrites the earlier.
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
        var backup = Path.Combine(backupDir, stableName + "." + stamp + ".bak");
        File.Copy(fullPath, backup, overwrite: true);
        return backup;
    }

    private static string ToRelative(string root, string full)
        => Normalize(Path.GetRelativePath(root, full));

    private static string Normalize(string p) => p.Replace('\\', '/').Trim().TrimStart('/');
}
