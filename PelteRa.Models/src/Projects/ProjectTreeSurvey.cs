using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace PelteRa.Models.Projects
{
	/// <summary>
	/// A cheap, point-in-time survey of a project folder: the timestamp of every file system entry and
	/// the deepest level reached.
	/// </summary>
	/// <remarks>
	/// Two surveys compare equal when the folder is unchanged.
	/// </remarks>
	public sealed class ProjectTreeSnapshot
	{
		/// <summary>
		/// Keyed by full path, case-insensitively; values are last-write times in ticks.
		/// </summary>
		private readonly IReadOnlyDictionary<string, long> m_stamps;

		/// <summary>
		/// The number of entries stamped, folders included. The root folder itself is not an entry.
		/// </summary>
		public int ItemCount { get; }

		/// <summary>
		/// The deepest folder nesting level reached: 0 when the root holds no folders, and one level
		/// deeper for every further nested folder.
		/// </summary>
		public int MaxDepth { get; }

		/// <summary>
		/// Creates a snapshot over the given stamps.
		/// </summary>
		public ProjectTreeSnapshot(IReadOnlyDictionary<string, long> stamps, int maxDepth)
		{
			m_stamps = stamps;
			ItemCount = stamps.Count;
			MaxDepth = maxDepth;
		}

		/// <summary>
		/// Whether <paramref name="other"/> shows not a single added, removed or retimed entry since this
		/// survey. Entries are matched by path, case-insensitively.
		/// </summary>
		public bool Matches(ProjectTreeSnapshot other)
		{
			// Equal counts plus every key found with the same stamp means the two sets are
			// identical, so no reverse pass is needed.
			if (other == null || other.m_stamps.Count != m_stamps.Count)
				return false;

			foreach (KeyValuePair<string, long> entry in m_stamps)
			{
				if (!other.m_stamps.TryGetValue(entry.Key, out long stamp) || stamp != entry.Value)
					return false;
			}

			return true;
		}
	}

	/// <summary>
	/// Cheap, read-only surveys of a project folder.
	/// </summary>
	public static class ProjectTreeSurvey
	{
		/// <summary>
		/// Walks the folder collecting every entry's timestamp and the deepest level reached. Reads file
		/// system metadata only: nothing is parsed.
		/// </summary>
		/// <exception cref="OperationCanceledException">The survey was cancelled.</exception>
		/// <remarks>
		/// Entries that match the scanning filter are left out. Folders that cannot be enumerated are
		/// skipped rather than failing the survey.
		/// </remarks>
		public static ProjectTreeSnapshot Survey(string root, CancellationToken cancellationToken = default)
		{
			// Case-insensitive keys make Matches ignore case differences in paths.
			var stamps = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
			int maxDepth = 0;

			// Any failure other than cancellation ends the walk early and returns what was stamped
			// so far.
			try
			{
				Walk(new DirectoryInfo(root), 0);
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch
			{
				// Partial information is acceptable.
			}

			return new ProjectTreeSnapshot(stamps, maxDepth);

			void Walk(DirectoryInfo dir, int depth)
			{
				// Checked once per folder, so cancellation takes effect at the next folder
				// entered, not mid-folder.
				cancellationToken.ThrowIfCancellationRequested();

				// The root is depth 0, so a root holding one folder gives MaxDepth 1 once that
				// folder is walked.
				if (depth > maxDepth)
					maxDepth = depth;

				IEnumerable<FileSystemInfo> entries;
				try
				{
					// An unreadable folder still keeps its own stamp from the parent; only its
					// contents are left out.
					entries = dir.EnumerateFileSystemInfos();
				}
				catch
				{
					return;
				}

				foreach (FileSystemInfo entry in entries)
				{
					// A skipped folder is not descended into, so nothing beneath it is stamped.
					if (ProjectScanFilter.ShouldSkip(entry.Name, entry.Attributes))
						continue;

					// Folders are stamped as well as files, so a folder's own timestamp change is
					// noticed.
					stamps[entry.FullName] = entry.LastWriteTimeUtc.Ticks;

					if (entry is DirectoryInfo subDir)
						Walk(subDir, depth + 1);
				}
			}
		}
	}
}
