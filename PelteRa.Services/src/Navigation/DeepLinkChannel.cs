using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;

namespace PelteRa.Services.Navigation;

/// <summary>
/// One app per user: gets a <c>peltera://</c> link from a later launch and hands it to the app
/// already running, so the person is not holding a window per link. The transport is a
/// <b>Windows named pipe</b> on the local machine (<c>NamedPipeClientStream(".")</c>), which goes
/// away with the process that listens on it, so a killed app leaves nothing stale behind
/// </summary>
public sealed class DeepLinkChannel : IDisposable
{
	public DeepLinkChannel()
	{
	}

	/// <summary>Appended to the pipe and mutex names, so separate scopes do not share one app</summary>
	/// <remarks>
	/// `PELTERA_DEEPLINK_SCOPE` lets several PelteRa processes coexist for side-by-side testing;
	/// unset (the shipped default) keeps the plain names
	/// </remarks>
	private static string Scope
	{
		get
		{
			string? scope = Environment.GetEnvironmentVariable( "PELTERA_DEEPLINK_SCOPE" );
			// A scope of "  qa " becomes ".qa"; whitespace alone counts as unset.
			return string.IsNullOrWhiteSpace( scope ) ? string.Empty : "." + scope.Trim();
		}
	}

	/// <summary>
	/// The pipe name, per user: on a shared machine one person's link must not be handed to
	/// another person's app
	/// </summary>
	private static string PipeName { get => $"PelteRa.DeepLink.{UserSuffix}{Scope}"; }

	/// <summary>The same scoping for whose single-instance ownership this is</summary>
	private static string MutexName { get => $@"Local\PelteRa.DeepLink.Owner.{UserSuffix}{Scope}"; }

	/// <summary>
	/// A short, stable identity for this user: a hash of the domain and the account name, as
	/// sixteen hex characters, none of which a pipe or mutex name refuses
	/// </summary>
	private static string UserSuffix
	{
		get
		{
			string who = $@"{Environment.UserDomainName}\{Environment.UserName}";
			// The name is upper-cased before hashing so a change in letter case gives the same
			// suffix. Eight bytes of the SHA-256 give sixteen hex characters, for example
			// "3FA1C0D2E4B59687".
			return Convert.ToHexString( SHA256.HashData( Encoding.UTF8.GetBytes( who.ToUpperInvariant() ) ), 0, 8 );
		}
	}

	/// <summary>
	/// Takes single-instance ownership and starts listening. Returns false when another
	/// instance holds it, in which case the caller should <see cref="TrySend"/> its link there instead
	/// </summary>
	public bool TryAcquire( Action<string> onLinkReceived )
	{
		// A second call on the owning channel keeps the existing listener and does not replace the
		// handler.
		if ( m_listening )
		{
			return true; // already the owner
		}
		// The process-wide guard decides the question outright: within one process a named
		// mutex is recursively owned, so a second caller on the same thread would walk straight
		// through WaitOne and start a second listener
		if ( Interlocked.CompareExchange( ref s_owner, 1, 0 ) != 0 )
		{
			return false; // another channel in this process already owns it
		}
		try
		{
			// A Local mutex is fine here, the sender and the app are on the same machine.
			m_ownership = new Mutex( initiallyOwned: false, MutexName );
			bool acquired;
			try
			{
				// A zero timeout only tests for ownership and never waits for another instance to
				// exit.
				acquired = m_ownership.WaitOne( TimeSpan.Zero );
			}
			catch ( AbandonedMutexException )
			{
				// A previous owner died without releasing. The mutex is ours now, so carry
				// on rather than treating this very situation as another instance running
				acquired = true;
			}
			if ( !acquired )
			{
				// The mutex handle is closed and the process guard cleared, so a later channel in
				// this process may try again.
				m_ownership.Dispose();
				m_ownership = null;
				Interlocked.Exchange( ref s_owner, 0 );
				return false;
			}
		}
		catch ( Exception )
		{
			// Not holding the mutex is not a failure worth ending over; the app still opens,
			// it just does not own the channel
			Interlocked.Exchange( ref s_owner, 0 );
			return false;
		}
		m_handler = onLinkReceived;
		m_listening = true;
		// The listener runs on the thread pool; the handler is called from there, not from the
		// caller's thread.
		Task.Run( ListenAsync );
		return true;
	}

	/// <summary>Delivers one link to the instance already holding the channel. False if nobody is listening</summary>
	/// <remarks>
	/// The timeout covers the instance that has not reached its listener yet: a second link
	/// can arrive while the app is still starting
	/// </remarks>
	public static bool TrySend( string link, TimeSpan timeout )
	{
		try
		{
			using var pipe = new NamedPipeClientStream( ".", PipeName, PipeDirection.Out );
			// A timeout over int.MaxValue milliseconds overflows this cast.
			pipe.Connect( (int)timeout.TotalMilliseconds );
			byte[] bytes = Encoding.UTF8.GetBytes( link );
			pipe.Write( bytes, 0, bytes.Length );
			pipe.Flush();
			return true;
		}
		catch ( Exception )
		{
			return false; // nobody took the link
		}
	}

	public void Dispose()
	{
		// A channel that never acquired has nothing to release, so it leaves the process guard to
		// its owner.
		if ( !m_listening && m_ownership == null )
		{
			return;
		}
		m_listening = false;
		m_cancellation.Cancel();
		try
		{
			// Wake the blocked pipe accept so the listen loop can finish
			using var poke = new NamedPipeClientStream( ".", PipeName, PipeDirection.Out );
			// Connecting to our own server ends a pending accept; 50 ms keeps disposal quick when
			// nobody is listening.
			poke.Connect( 50 );
		}
		catch ( Exception )
		{
			// Nothing was listening to be woken; the cancellation above ends the loop either way
		}
		try
		{
			// ReleaseMutex must run on the thread that called WaitOne in TryAcquire; on any other
			// thread it throws and is swallowed.
			m_ownership?.ReleaseMutex();
		}
		catch ( Exception )
		{
			// Not the owning thread, or WaitOne never took it; the disposal below still closes it
		}
		m_ownership?.Dispose();
		m_ownership = null;
		// The successor in the same process can now take it; cleared after the release above,
		// so the mutex is handed over before anyone is allowed to ask for it
		Interlocked.Exchange( ref s_owner, 0 );
		m_cancellation.Dispose();
	}

	/// <summary>Accepts one connection at a time and hands each non-empty link to the handler</summary>
	private async Task ListenAsync()
	{
		while ( m_listening && !m_cancellation.IsCancellationRequested )
		{
			try
			{
				// A fresh server instance per message: with one instance allowed, a second sender
				// waits in Connect until the loop comes back round.
				using var server = new NamedPipeServerStream(
					PipeName,
					PipeDirection.In,
					maxNumberOfServerInstances: 1,
					PipeTransmissionMode.Byte,
					PipeOptions.Asynchronous );
				await server.WaitForConnectionAsync( m_cancellation.Token ).ConfigureAwait( false );
				using var reader = new StreamReader( server, Encoding.UTF8 );
				// The sender closes its end after writing, which ends ReadToEnd; surrounding
				// whitespace and newlines are dropped.
				string link = ( await reader.ReadToEndAsync( m_cancellation.Token ).ConfigureAwait( false ) ).Trim();
				if ( link.Length > 0 )
				{
					m_handler?.Invoke( link );
				}
			}
			catch ( OperationCanceledException )
			{
				break; // disposed, this is the one way out of the loop and it is not a failure
			}
			catch ( Exception )
			{
				// A bad connection is one message to lose, not a reason to stop listening.
				// A short backoff so that a persistent failure is not a tight loop
				await Task.Delay( 100 ).ConfigureAwait( false );
			}
		}
	}

	private readonly CancellationTokenSource m_cancellation = new();
	private volatile bool m_listening;
	private Mutex? m_ownership;
	private Action<string>? m_handler;

	/// <summary>
	/// The process-wide single-instance guard: set for the whole life of the owning listener
	/// (acquire to dispose), so a second <see cref="DeepLinkChannel"/> anywhere in this
	/// process can only send, never double-own
	/// </summary>
	private static int s_owner;
}
