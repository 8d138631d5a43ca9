using PelteRa.Assessment.Core.Versioning;

namespace PelteRa.Services.Identity;

/// <summary>One finished CLMS sign-in, before it is tied to a signing key</summary>
public sealed record ClmsSignIn( string Server, string Username, IReadOnlyList<ClmsSeat> Seats, DateTimeOffset SignedInUtc, string? SeatsNote = null );

/// <summary>CLMS could not be reached or would not produce a session</summary>
public sealed class ClmsUnavailableException : Exception
{
	/// <summary>
	/// The inner exception is optional, for the network or protocol error behind the failure.
	/// </summary>
	public ClmsUnavailableException( string message, Exception? inner = null ) : base( message, inner ) { }
}

/// <summary>The sign-in reached CLMS and CLMS did not take it</summary>
public sealed class ClmsSignInFailedException : Exception
{
	/// <summary>
	/// Separate from ClmsUnavailableException so rejected credentials can be told apart from an
	/// unreachable server.
	/// </summary>
	public ClmsSignInFailedException( string message ) : base( message ) { }
}
