using System;
using System.Collections.Generic;
using System.Threading;

namespace PelteRa.ViewModels.Services.Versioning;

/// <summary>
/// The decision core of auto-versioning, separated from the clock and from Git so it can be tested without
/// either.
///
/// Why a save window: a person filling in five lines of a document produces five saves inside a few
/// seconds, and one commit per save would turn the history into noise. So the window closes once a quiet
/// interval of <see cref="Window"/> has passed since the last save.
///
/// A flush that cannot land returns the window to the schedule, and the next tick tries again.
/// </summary>
public sealed class CheckpointScheduler
{
	private readonly object m_pendingLock = new();
	/// <summary>
	/// The list keeps save order; the set enforces at most one entry per path, case-insensitively.
	/// </summary>
	private readonly List<string> m_pending = new();
	private readonly HashSet<string> m_pendingSet = new(StringComparer.OrdinalIgnoreCase);

	private readonly Func<DateTime> m_clock;
	private readonly Func<IReadOnlyList<string>, ECheckpointResult> m_commit;

	private DateTime m_lastSave;
	private bool m_hasLastSave;

	private readonly object m_flushGate = new();

	public TimeSpan Window { get; }

	public bool HasPendingDocuments
	{
		get
		{
			lock (m_pendingLock)
			{
				return m_pending.Count > 0;
			}
		}
	}

	/// <summary>
	/// The paths a flush would put into the next checkpoint, in the order they were saved.
	///
	/// A snapshot, not a live view: it can be stale the instant it returns.
	/// </summary>
	public IReadOnlyList<string> PendingDocuments
	{
		get
		{
			lock (m_pendingLock)
			{
				return m_pending.ToArray();
			}
		}
	}

	public CheckpointScheduler(TimeSpan window, Func<DateTime> clock, Func<IReadOnlyList<string>, ECheckpointResult> commit)
	{
		Window = window;
		m_clock = clock;
		m_commit = commit;
	}

	/// <summary>
	/// A document in the project was saved to <paramref name="filePath"/>.
	/// </summary>
	public void NotifySaved(string filePath)
	{
		if (string.IsNullOrWhiteSpace(filePath))
		{
			return;
		}
		lock (m_pendingLock)
		{
			// A repeat save of a queued path keeps its original position but still restarts the
			// window.
			if (m_pendingSet.Add(filePath))
			{
				m_pending.Add(filePath);
			}
			// Each save restarts the quiet window.
			m_lastSave = m_clock();
			m_hasLastSave = true;
		}
	}

	/// <summary>True when a window has closed and a checkpoint should be tried now.</summary>
	public bool IsDue()
	{
		lock (m_pendingLock)
		{
			// With a 2-minute window, saves at 10:00:00 and 10:01:30 make the batch due from
			// 10:03:30.
			return m_pending.Count > 0 && m_hasLastSave && (m_clock() - m_lastSave) >= Window;
		}
	}

	/// <summary>
	/// Flush only if the window has closed. This is what the timer calls; it does not wait for another
	/// flush already holding the line. Returns whether a flush happened.
	/// </summary>
	public bool FlushIfDue()
	{
		return IsDue() && Flush(TimeSpan.Zero);
	}

	/// <summary>
	/// Flush now regardless of the window. <paramref name="gateTimeout"/> bounds the wait for an in-flight
	/// flush; pass zero for best-effort paths that prefer a deferred retry over blocking.
	/// </summary>
	public bool FlushNow(TimeSpan gateTimeout)
	{
		return Flush(gateTimeout);
	}

	/// <summary>
	/// Abandon queued paths without committing.
	/// </summary>
	public void DiscardPending()
	{
		lock (m_pendingLock)
		{
			m_pending.Clear();
			m_pendingSet.Clear();
			m_hasLastSave = false;
		}
	}

	private bool Flush(TimeSpan gateTimeout)
	{
		// One checkpoint at a time. The timer tick and an explicit flush may both reach this point;
		// committing concurrently would race Git for the index lock.
		if (!Monitor.TryEnter(m_flushGate, gateTimeout))
		{
			// False here means nothing was attempted; the pending queue is untouched.
			return false;
		}
		try
		{
			string[] batch;
			lock (m_pendingLock)
			{
				if (m_pending.Count == 0)
				{
					return false;
				}
				batch = m_pending.ToArray();
				// The queue is emptied before the commit runs, so saves arriving during the commit
				// start a fresh window.
				m_pending.Clear();
				m_pendingSet.Clear();
				m_hasLastSave = false;
			}
			ECheckpointResult result;
			try
			{
				result = m_commit(batch);
			}
			catch
			{
				// A failing commit is treated as a deferral; these saves are retried on a later tick.
				result = ECheckpointResult.Deferred;
			}

			if (result == ECheckpointResult.Deferred)
			{
				Requeue(batch);
			}
			// True even when the commit was deferred: it reports an attempt, not a recorded
			// checkpoint.
			return true;
		}
		finally
		{
			Monitor.Exit(m_flushGate);
		}
	}

	private void Requeue(IReadOnlyList<string> batch)
	{
		lock (m_pendingLock)
		{
			// What failed goes ahead of what arrived in the meantime, each saved file at most once.
			int at = 0;
			foreach (string path in batch)
			{
				if (m_pendingSet.Add(path))
				{
					// Paths already re-saved during the commit keep their newer position and are
					// not duplicated.
					m_pending.Insert(at, path);
					at++;
				}
			}
			if (!m_hasLastSave && m_pending.Count > 0)
			{
				// No save arrived since the flush: make the retry due on the next tick rather than a whole
				// window later.
				m_lastSave = m_clock() - Window;
				m_hasLastSave = true;
			}
		}
	}
}
