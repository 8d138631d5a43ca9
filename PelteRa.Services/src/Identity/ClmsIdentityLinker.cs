using PelteRa.Assessment.Core.Versioning;

namespace PelteRa.Services.Identity;

/// <summary>
/// Turns a successful CLMS sign-in into a signed <see cref="ClmsIdentityLink"/> and remembers it on the
/// signing identity
/// </summary>
public static class ClmsIdentityLinker
{
	/// <summary>Signs a link off one finished sign-in</summary>
	/// <exception cref="InvalidOperationException">No enrolled key: there is nothing to sign the link with</exception>
	public static ClmsIdentityLink Sign( ICurrentUser user, ClmsSignIn signIn )
	{
		// Checked before building anything, so no unsigned link is ever returned.
		if ( user.KeyId == null )
		{
			throw new InvalidOperationException( "Linking a CLMS account needs an enrolled signing key (Help → Signing identity)." );
		}
		// Built with an empty signature first: the payload is made from the rest of the record,
		// and the signature over it is then set on a copy
		var link = new ClmsIdentityLink(
			signIn.Server,
			signIn.Username,
			signIn.Seats,
			ClmsLinkRules.FactOf( signIn.Seats ),
			signIn.SignedInUtc,
			user.DisplayName,
			user.KeyId,
			Signature: string.Empty);
		// The payload is built from the record holding an empty signature; a verifier must blank
		// Signature the same way before rebuilding it.
		return link with { Signature = user.SignPayload( ClmsLinkRules.Payload( user.KeyId, link ) ) };
	}

	/// <summary>
	/// Stores the link on the saved signing identity; does nothing when there is none
	/// </summary>
	public static void Remember( ClmsIdentityLink link )
	{
		// Without a saved identity the link is dropped silently, so callers cannot tell it was not
		// kept.
		SigningIdentity? identity = SigningIdentity.Load();
		if ( identity == null )
		{
			return;
		}
		identity.ClmsLink = link;
		identity.Save();
	}
}
