using System.Security.Cryptography;
using PelteRa.Assessment.Core.Versioning;
using PelteRa.Services.Git;

namespace PelteRa.Services.Identity
{
	/// <summary>
	/// The current user while an unlocked session is live: signatures mint with the session key
	/// (silent, CreateSigner), so no prompt arrives until the session expires. The base holder's
	/// tier still answers Tier — it reads who the signer is, not how the signature was minted.
	/// </summary>
	public sealed class SessionIdentity : ICurrentUser
	{
		private readonly ICurrentUser m_holder;
		private readonly SessionKey m_session;

		private SessionIdentity(ICurrentUser holder, SessionKey session)
		{
			m_holder = holder;
			m_session = session;
		}

		/// <summary>`holder` wrapped for the live session, or null when none applies
		/// (session not unlocked, expired, not this identity's, or the holder signs freely).</summary>
		public static ICurrentUser? For(ICurrentUser holder)
		{
			// The Tier gate mirrors SessionKeys.CanUnlock, so holders that sign freely are never
			// wrapped.
			if (holder.KeyId == null || !SessionKeys.CanUnlock(holder.Tier))
				return null;
			var session = SessionKeys.Current();
			// A session minted by another identity is ignored by the HolderKeyId check rather than
			// deleted, so it stays for its own holder.
			return session == null || session.HolderKeyId != holder.KeyId || session.Enrollment == null
				? null
				: new SessionIdentity(holder, session);
		}

		/// <summary>The unlocking identity.</summary>
		public ICurrentUser Holder => m_holder;
		/// <summary>The armed session key material.</summary>
		public SessionKey Session => m_session;

		/// <inheritdoc/>
		public string UserId => m_holder.UserId;
		/// <inheritdoc/>
		public string DisplayName => m_holder.DisplayName;
		/// <inheritdoc/>
		public string Email => m_holder.Email;
		/// <inheritdoc/>
		public string Method => m_session.Enrollment.Method;
		/// <inheritdoc/>
		public ESigningTier Tier => m_holder.Tier;
		/// <inheritdoc/>
		public bool IsEnrolled => true;
		/// <inheritdoc/>
		public string? KeyId => m_session.KeyId;
		/// <inheritdoc/>
		public KeyEnrollment Enrollment => m_session.Enrollment;
		/// <inheritdoc/>
		public ISigningService CreateSigner(string vetting) =>
			new KeyedSigningService(Method, m_session.KeyId, vetting, OpenPrivateKey);
		/// <inheritdoc/>
		public ECDsa OpenPrivateKey() => SessionKeys.Open(m_session);
	}

	/// <summary>ICommitSigner backed by an armed session key: commits are SSHSIG-signed with
	/// the session instead of a prompt per commit.</summary>
	public sealed class SessionCommitSigner : ICommitSigner
	{
		private readonly SessionKey m_session;
		public SessionCommitSigner(SessionKey session) { m_session = session; KeyId = session.KeyId; }
		public string KeyId { get; }
		public string Sign(byte[] commitContent)
		{
			// The key is opened and disposed for each commit, so decrypted key material lives only
			// for one signature.
			using var key = SessionKeys.Open(m_session);
			return SshSignature.Sign(key, commitContent, "git");
		}
	}
}
