using System;

namespace PelteRa.Models.Projects
{
	/// <summary>
	/// Optional per-item progress reporting for project reconciliation, carried on the calling thread
	/// rather than through the reconciliation API - callers that do not report progress leave it
	/// unscoped and pay nothing beyond a thread-static read.
	/// </summary>
	public static class ProjectLoadProgress
	{
		/// <summary>
		/// Each thread has its own callback, so a scope on one thread never receives items reported
		/// on another.
		/// </summary>
		[ThreadStatic]
		private static Action s_onItem;

		/// <summary>
		/// Reports items resolved on the calling thread to <paramref name="onItem"/> until the returned
		/// handle is disposed.
		/// </summary>
		public static IDisposable Begin(Action onItem)
		{
			// Replaces any callback already set on this thread; scopes do not nest.
			s_onItem = onItem;
			return new Scope();
		}

		/// <summary>
		/// Reports that one item has been resolved on the calling thread. A no-op when nothing asked for
		/// progress.
		/// </summary>
		public static void Item()
		{
			s_onItem?.Invoke();
		}

		private sealed class Scope : IDisposable
		{
			public void Dispose()
			{
				// Clears the callback outright instead of restoring a previous one.
				s_onItem = null;
			}
		}
	}
}
