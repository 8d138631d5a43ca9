using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PelteRa.Assessment.Core.Versioning;

namespace PelteRa.ViewModels.Services.Versioning;

/// <summary>
/// Derives the set of tracked files a baseline will manifest from the project folder. The folder is the
/// single source of truth: there is deliberately no file list held in memory to fall out of step with
/// what is on disk.
///
/// Excludes are for system and IDE noise only (VCS metadata, tooling folders, build output).
/// </summary>
public static class BaselineFileScanner
{
	/// <summary>
	/// Enumerate every file beneath <paramref name="directory"/> as a repository-relative, '/'-separated
	/// path — the form <see cref="BaselineManifest"/> records.
	/// </summary>
	/// <param name="repoRoot">The Git repository root the manifest paths are relative to.</param>
	/// <param name="directory">The project folder to scan.</param>
	/// <returns>Sorted, ordinal-deterministic relative paths. Empty when nothing is tracked.</returns>
	public static IReadOnlyList<string> Enumerate(string repoRoot, string directory)
	{
		// Blank inputs or a missing folder give an empty list rather than an exception.
		if (string.IsNullOrWhiteSpace(repoRoot) || string.IsNullOrWhiteSpace(directory))
		{
			return Array.Empty<string>();
		}
		if (!Directory.Exists(directory))
		{
			return Array.Empty<string>();
		}

		EnumerationOptions opt = new()
		{
			RecurseSubdirectories = true,
			IgnoreInaccessible = true,
			ReturnSpecialDirectories = false
		};

		List<string> paths = new();
		try
		{
			foreach (string full in Directory.EnumerateFiles(directory, "*", opt))
			{
				string rel = Path.GetRelativePath(repoRoot, full).Replace('\\', '/');
				// Files resolving outside the repository root would not be manifestable, so they
				// are skipped.
				if (rel.StartsWith("../", StringComparison.Ordinal) || IsExcluded(rel))
				{
					continue;
				}
				paths.Add(rel);
			}
		}
		catch (IOException)
		{
			// Any enumeration failure returns an empty list, never a partial one.
			return Array.Empty<string>();
		}
		catch (UnauthorizedAccessException)
		{
			return Array.Empty<string>();
		}

		// Ordinal sort keeps the order deterministic across machines and cultures.
		paths.Sort(StringComparer.Ordinal);
		return paths;
	}

	/// <summary>
	/// Enumerate the paths a scope covers: every tracked file under the scope's folder that the scope
	/// contains, or the whole project when the scope names no folder.
	/// </summary>
	public static IReadOnlyList<string> Enumerate(string repoRoot, string projectDirectory, BaselineScope scope)
	{
		if (scope.FolderPath is null)
		{
			return Enumerate(repoRoot, projectDirectory);
		}

		// Scope folders are stored '/'-separated and relative to the repository root, not to the
		// project directory.
		string folder = Path.Combine(repoRoot, scope.FolderPath.Replace('/', Path.DirectorySeparatorChar));
		return Enumerate(repoRoot, folder)
			.Where(scope.Contains)
			.ToList();
	}

	/// <summary>
	/// System/IDE/build noise only — not a blanket "safe to ignore" filter.
	/// </summary>
	public static bool IsExcluded(string relativePath)
	{
		// Wrapping in slashes matches whole segments only: "bin/x" and "a/obj/y" are excluded,
		// "binary/x" is not.
		string p = "/" + relativePath + "/";
		return p.Contains("/.git/")
			|| p.Contains("/.peltera/")
			|| p.Contains("/.vs/")
			|| p.Contains("/bin/")
			|| p.Contains("/obj/");
	}
}
