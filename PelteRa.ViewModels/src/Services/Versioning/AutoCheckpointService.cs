using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using PelteRa.Services.Git;

namespace PelteRa.ViewModels.Services.Versioning;

/// <summary>
/// Records a checkpoint on the project's repository each time documents in the loaded project register
/// a save. The commit message is composed from the saved documents themselves, so there is no dialog to
/// fill in.
///
/// What is deliberately NOT done here:
/// <list type="bullet">
/// <item>No baselines. A baseline is a signed release, not a save.</item>
/// <item>No push. Checkpoints stay local.</item>
/// <item>No promise that a save became a checkpoint at write-time. If a conflict or a failed commit means
///   it was deferred, it is retried on a later tick.</item>
/// </list>
///
/// Threading: <see cref="NotifyDocumentSaved"/> arrives on whatever thread ran the save. The timer and Git
/// work run off it, and nothing here touches a WPF control.
/// </summary>
public sealed class AutoCheckpointService : IDisposable
{
	/// <summary>
	/// Quiet interval after the last save before a checkpoint is due; the timer below only checks
	/// every POLL_INTERVAL, so a checkpoint lands up to 15 seconds after the window closes.
	/// </summary>
	private static readonly TimeSpan DEFAULT_WINDOW = TimeSpan.FromMinutes(2);
	private static readonly TimeSpan POLL_INTERVAL = TimeSpan.FromSeconds(15);
	/// <summary>
	/// Bounds both the wait for the flush gate and the wait for the flush task, and Dispose's wait
	/// on the timer.
	/// </summary>
	private static readonly TimeSpan FLUSH_WAIT_TIMEOUT = TimeSpan.FromSeconds(5);

	private readonly IGitService m_git;
	private readonly IGitStatusService m_status;
	private readonly IGitSyncService m_sync;
	private readonly IDocumentVersioningService m_versioning;
	private readonly CheckpointScheduler m_scheduler;
	private readonly System.Threading.Timer m_timer;

	// Read on the commit path, written from SetProject. SetProject drains before it switches.
	private volatile string? m_projectPath;
	private int m_disposed;

	// file path -> document name, for the commit message. Kept here rather than asked of the VM at commit
	// time, because by then the save that queued this flush has long finished and the VM may be gone.
	private readonly object m_namesLock = new();
	/// <summary>
	/// Case-insensitive to match the scheduler's own path set, so two spellings of one path share
	/// one name.
	/// </summary>
	private readonly Dictionary<string, string> m_documentNames = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Raised (on the flush thread) after a checkpoint is actually recorded. It is a hook, not something to
	/// block on.
	/// </summary>
	public event Action? RevisionRecorded;

	public AutoCheckpointService(
		TimeSpan? window = null,
		IGitService? git = null,
		IGitStatusService? status = null,
		IGitSyncService? sync = null,
		IDocumentVersioningService? versioning = null)
	{
		m_git = git ?? new GitService();
		m_status = status ?? new GitStatusService();
		m_sync = sync ?? new GitSyncService();
		m_versioning = versioning ?? new DocumentVersioningService();

		m_scheduler = new CheckpointScheduler(
			window ?? DEFAULT_WINDOW,
			() => DateTime.UtcNow,
			RecordRevision);

		// The timer starts at construction; saves are ignored until SetProject supplies a path.
		m_timer = new System.Threading.Timer(OnTimerTick, null, POLL_INTERVAL, POLL_INTERVAL);
	}

	/// <summary>
	/// Point versioning at a project container, or pass <c>null</c> when none is loaded. Anything pending
	/// for the previous container is committed there first: a half-filled window for project A must not
	/// carry over into a commit authored from project B.
	/// </summary>
	public void SetProject(string? projectContainerPath)
	{
		if (Volatile.Read(ref m_disposed) != 0)
		{
			return;
		}
		// Re-setting the same project is a no-op, so pending saves are not flushed early.
		if (string.Equals(m_projectPath, projectContainerPath, StringComparison.OrdinalIgnoreCase))
		{
			return;
		}

		// The flush must run while m_projectPath still names the old project, because
		// RecordRevision reads it at commit time.
		FlushAndWait();
		// What could not land above is not a promise carried to the next project.
		if (m_scheduler.HasPendingDocuments)
		{
			// Anything still queued after the bounded wait (deferred, or gate timed out) is
			// dropped rather than committed under the new project.
			m_scheduler.DiscardPending();
		}
		lock (m_namesLock)
		{
			m_documentNames.Clear();
		}
		// Set last, after the names are cleared, so no new-project save is wiped by the Clear
		// above.
		m_projectPath = projectContainerPath;
	}

	/// <summary>
	/// A document in the loaded project reported that <paramref name="fullPath"/> was written to disk.
	/// Cost here is a dictionary write: this is called synchronously from the save path.
	/// </summary>
	public void NotifyDocumentSaved(string fullPath, string? documentName)
	{
		if (Volatile.Read(ref m_disposed) != 0 || string.IsNullOrWhiteSpace(fullPath))
		{
			return;
		}
		// With no project loaded, saves are not queued at all.
		if (m_projectPath is null)
		{
			return;
		}

		lock (m_namesLock)
		{
			// The name is stored before the scheduler sees the path, so a flush that picks the
			// path up can already find its name.
			m_documentNames[fullPath] = documentName;
		}
		m_scheduler.NotifySaved(fullPath);
	}

	/// <summary>
	/// Ask for a flush without waiting. The flush runs in the background so the caller is not stalled for
	/// the commit's latency.
	/// </summary>
	public void RequestFlush()
	{
		if (Volatile.Read(ref m_disposed) != 0 || !m_scheduler.HasPendingDocuments)
		{
			return;
		}
		// Fire and forget: if another flush holds the line, the timer's next tick picks this up.
		_ = System.Threading.Tasks.Task.Run(() => m_scheduler.FlushNow(TimeSpan.Zero));
	}

	/// <summary>
	/// Drain anything pending before the working set changes. Bounded so a wedged Git operation cannot hang
	/// the caller.
	/// </summary>
	public void FlushAndWait()
	{
		if (Volatile.Read(ref m_disposed) != 0 || !m_scheduler.HasPendingDocuments)
		{
			return;
		}
		try
		{
			// The outer Wait is also bounded, so a commit already running past the gate cannot
			// hold the caller beyond roughly this timeout.
			_ = System.Threading.Tasks.Task.Run(() => m_scheduler.FlushNow(FLUSH_WAIT_TIMEOUT))
				.Wait(FLUSH_WAIT_TIMEOUT);
		}
		catch (Exception)
		{
			// A pending window that fails to commit stays pending; the next tick retries it.
		}
	}

	public void Dispose()
	{
		if (Interlocked.Exchange(ref m_disposed, 1) != 0)
		{
			return;
		}
		// Wait, bounded, for an in-flight timer callback to finish before the event is cleared.
		using ManualResetEvent completed = new(false);
		// Dispose(WaitHandle) signals once pending callbacks are done; after the timeout the event
		// is cleared regardless.
		m_timer.Dispose(completed);
		_ = completed.WaitOne(FLUSH_WAIT_TIMEOUT);
		RevisionRecorded = null;
	}

	private void OnTimerTick(object? state)
	{
		if (Volatile.Read(ref m_disposed) != 0)
		{
			return;
		}
		_ = m_scheduler.FlushIfDue();
	}

	private ECheckpointResult RecordRevision(IReadOnlyList<string> filePaths)
	{
		// Read once, so a concurrent SetProject cannot switch projects midway through this commit.
		string? projectPath = m_projectPath;
		if (projectPath is null)
		{
			// Recorded, not Deferred, so saves queued with no project do not retry forever.
			return ECheckpointResult.Recorded;
		}

		// Resolved per commit, not at SetProject, because a container can be brought under a repository at
		// any time.
		string? repoPath;
		try
		{
			// Discovery failure may be transient, so it defers and retries.
			repoPath = m_git.DiscoverRepositoryRoot(projectPath);
		}
		catch (Exception)
		{
			return ECheckpointResult.Deferred;
		}
		if (repoPath is null)
		{
			// No repository: there is nothing to commit to. Deferred would retry forever for a state that
			// never changes on its own.
			return ECheckpointResult.Recorded;
		}

		try
		{
			// Someone resolves the conflict first. A checkpoint authored over conflict markers would record
			// the broken file as an intentional revision.
			if (m_sync.GetConflictedPaths(repoPath).Count > 0)
			{
				// Deferring keeps the batch queued until the conflict is gone.
				return ECheckpointResult.Deferred;
			}

			// Only the files the save actually touched: the repository's whole working set must not ride
			// along under an "Edited N documents" message.
			IReadOnlyList<string> changed = SelectChangedFiles(repoPath, filePaths);
			if (changed.Count == 0)
			{
				// Saved back to its committed state (or not written at all): nothing to record.
				return ECheckpointResult.Recorded;
			}

			VersionRequest request = new(
				EVersionChangeType.Docs,
				BuildSummary(changed),
				null,
				BuildBody(changed),
				null,
				null,
				changed,
				false,
				false);

			// The event fires only after CreateProjectVersion returns; if it throws, the window is
			// deferred and no event fires.
			_ = m_versioning.CreateProjectVersion(projectPath, request);
			RevisionRecorded?.Invoke();
			return ECheckpointResult.Recorded;
		}
		catch (Exception)
		{
			// The save already happened and the scheduler re-queues this window whole: nothing is lost.
			return ECheckpointResult.Deferred;
		}
	}

	// Intersect the batch with what is actually changed against HEAD under the repository. The batch is
	// the authority on WHICH files: the repository may hold other un-checkpointed work, and naming that as
	// this checkpoint's content would misrepresent it.
	private IReadOnlyList<string> SelectChangedFiles(string repoPath, IReadOnlyList<string> filePaths)
	{
		IReadOnlyList<PendingChangeInfo> changes = m_status.GetPendingChanges(repoPath);
		HashSet<string> changedInTree = new(StringComparer.OrdinalIgnoreCase);
		foreach (PendingChangeInfo change in changes)
		{
			changedInTree.Add(Normalize(change.FilePath));
		}

		// The batch order is kept, so the message lists documents in the order they were first
		// saved.
		return filePaths
			.Where(path => changedInTree.Contains(Normalize(GetRelativePath(repoPath, path))))
			.ToList();
	}

	private string BuildSummary(IReadOnlyList<string> filePaths)
	{
		if (filePaths.Count == 1)
		{
			// One file names the document; more gives a count, e.g. three files give "Edited 3
			// documents".
			return "Edited " + GetDocumentName(filePaths[0]);
		}
		return $"Edited {filePaths.Count} documents";
	}

	private string BuildBody(IReadOnlyList<string> filePaths)
	{
		StringBuilder body = new();
		foreach (string filePath in filePaths)
		{
			body.AppendLine($"- {GetDocumentName(filePath)}");
		}
		return body.ToString().TrimEnd();
	}

	private string GetDocumentName(string filePath)
	{
		lock (m_namesLock)
		{
			if (m_documentNames.TryGetValue(filePath, out string? name) && !string.IsNullOrWhiteSpace(name))
			{
				return name;
			}
		}
		// Falls back to the file name when no name was reported or it was blank.
		return System.IO.Path.GetFileName(filePath);
	}

	private static string Normalize(string path)
	{
		return path.Replace('\\', '/').Trim('/');
	}

	private static string GetRelativePath(string repoPath, string absoluteFilePath)
	{
		if (!System.IO.Path.IsPathRooted(absoluteFilePath))
		{
			// Relative paths are taken as already repository-relative.
			return absoluteFilePath;
		}
		return System.IO.Path.GetRelativePath(repoPath, absoluteFilePath);
	}
}
