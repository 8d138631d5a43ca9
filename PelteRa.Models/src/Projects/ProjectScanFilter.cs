using System;
using System.Collections.Generic;
using System.IO;

namespace PelteRa.Models.Projects
{
	/// <summary>
	/// Decides which file system entries a project scan skips.
	/// </summary>
	/// <remarks>
	/// Dot-prefixed entries are skipped by convention, together with entries that carry the hidden or
	/// system attribute. Paths are additionally treated as noise when any segment is dot-prefixed or one
	/// of the well-known dependency and build-output directories.
	/// </remarks>
	public static class ProjectScanFilter
	{
		private static readonly HashSet<string> NoiseDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"bin",
			"obj",
			"node_modules",
		};

		/// <summary>
		/// Whether an entry with the given name and attributes must be left out of the scan.
		/// </summary>
		public static bool ShouldSkip(string name, FileAttributes attributes)
		{
			// An empty name is skipped too, so the indexing below never sees a zero-length string.
			if (string.IsNullOrEmpty(name) || name[0] == '.')
				return true;

			// Either attribute alone is enough to skip the entry.
			return (attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0;
		}

		/// <summary>
		/// Whether a project-relative path must be ignored when a tool monitors the project folder:
		/// any segment is dot-prefixed or one of the well-known noise directories.
		/// </summary>
		public static bool IsNoisePath(string path)
		{
			// Empty or null input is not noise, so a root-relative path of "" is kept.
			if (string.IsNullOrEmpty(path))
				return false;

			foreach (string segment in path.Split('/', '\\'))
			{
				// Leading, trailing or doubled separators give empty segments; these are ignored
				// rather than treated as noise.
				if (segment.Length == 0)
					continue;

				// Noise names match case-insensitively, so "Bin" and "OBJ" count as well.
				if (segment[0] == '.' || NoiseDirectories.Contains(segment))
					return true;
			}

			return false;
		}
	}
}
