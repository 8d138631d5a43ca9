/*
 * Builds a client's view of which signing keys to accept, from enrolments, revocations and a
 * trust-root chain, and answers validity and vetting questions about them afterwards. The
 * constructor admits self-signed base keys first, then session keys checked against those base
 * keys. It then settles the root chain and the revocations together, since each depends on the
 * other, and records every rejection as a finding. The static payload builders produce the
 * newline-joined text that each kind of signature covers, so the signing and verifying sides must
 * use the same builder. The JSON helpers turn malformed input into null or an empty list instead
 * of throwing.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelteRa.Assessment.Core.Versioning;

/// <summary>
/// The set of keys a client is willing to treat as signers. Only enrolments that verify against their own
/// public key are admitted, and session keys only when their issuing key signed them. Revocations count
/// when signed by the key itself, its issuer or the trust root of the time. The trust root chain is
/// followed only as far as each hand-over is signed by the outgoing root. Everything rejected is recorded
/// in <see cref="Findings"/>.
/// </summary>
public sealed class TrustStore
{
    /// <summary>
    /// Keyed by KeyId with ordinal comparison; a later enrolment with the same KeyId replaces an
    /// earlier one, and an admitted session key can replace a base key of the same id.
    /// </summary>
    private readonly Dictionary<string, KeyEnrollment> m_keys = new(StringComparer.Ordinal);
    private readonly List<KeyRevocation> m_revocations = new();
    private readonly List<string> m_findings = new();

    public TrustStore(
        IEnumerable<KeyEnrollment>? enrollments = null,
        IEnumerable<KeyRevocation>? revocations = null,
        TrustRoot? root = null)
    {
        // Sessions are held back until every base key is in m_keys, so a session is judged the
        // same way whether it comes before or after its issuer in the input.
        var sessions = new List<KeyEnrollment>();
        foreach (var e in enrollments ?? Array.Empty<KeyEnrollment>())
        {
            if (!IsEnrollmentAuthentic(e))
            {
                m_findings.Add($"Enrollment of key {e.KeyId} ({e.DisplayName}) does not verify against its own public key and is ignored.");
                continue;
            }
            // A bad CLMS link only adds a finding and the enrolment is still admitted;
            // ActiveClmsLink re-checks the link each time and ignores it.
            if (e.ClmsLink is not null && !IsClmsLinkAuthentic(e))
                m_findings.Add($"The CLMS link on key {e.KeyId} ({e.DisplayName}) does not verify against that key and is ignored.");
            if (e.IssuedByKeyId is not null)
                sessions.Add(e);
            else
                m_keys[e.KeyId] = e;
        }

        // An admitted session may land in m_keys before a later session is checked, but
        // IsSessionAuthentic refuses any issuer that is itself a session, so sessions cannot
        // chain.
        foreach (var session in sessions)
        {
            if (!IsSessionAuthentic(session))
                m_findings.Add($"Session key {session.KeyId} of {session.DisplayName} is not signed by its issuing key {session.IssuedByKeyId} and is ignored.");
            else
                m_keys[session.KeyId] = session;
        }

        var allRevocations = (revocations ?? Array.Empty<KeyRevocation>()).ToList();

        // Root and revocations depend on each other; settle them until the root no longer changes.
        TrustRoot? previous = null;
        // SettleChain checks hand-overs through Validity, which reads m_revocations, while
        // IsRevocationAuthentic asks WasRoot, which reads Root. The first pass settles the root
        // with no revocations, and each later pass re-settles it with the revocations the previous
        // root allowed. The loop stops once the root object is the same as in the previous pass,
        // or after 4 passes with the last values.
        for (var pass = 0; pass < 4; pass++)
        {
            Root = SettleChain(root, null);
            m_revocations.Clear();
            m_revocations.AddRange(allRevocations.Where(IsRevocationAuthentic));
            if (ReferenceEquals(Root, previous))
                break;
            previous = Root;
        }
        // Repeats the settle step, this time with the findings list, so hand-over findings are
        // recorded once, against the final revocations.
        Root = SettleChain(root, m_findings);

        // Every revocation the last pass did not admit gets exactly one finding.
        foreach (var r in allRevocations.Where(r => !m_revocations.Contains(r)))
            m_findings.Add($"Revocation of key {r.KeyId} by {r.RevokedBy} is not signed by that key or by the trust root of the time and is ignored.");

        foreach (var e in m_keys.Values)
        {
            var link = e.ClmsLink;
            // Only a withdrawal on a link that is itself authentic is reported, because only then
            // does the rejected withdrawal leave the link active.
            if (link is not null && link.IsWithdrawn && IsClmsLinkAuthentic(e) && !IsClmsWithdrawalAuthentic(e))
                m_findings.Add($"The withdrawal of the CLMS link on key {e.KeyId} ({e.DisplayName}) is not signed by the holder or the trust root of its time and is ignored; the link stands.");
        }
    }

    public TrustRoot? Root { get; private set; }

    /// <summary>
    /// Read only by EffectiveVetting after construction; when true, an active CLMS link with at
    /// least one seat raises vetting to "site-manager-vetted".
    /// </summary>
    public bool ClmsLinkVets { get; set; }

    /// <summary>
    /// Walks back from the current root and returns the newest link created at or before the given
    /// time. Example: with A created at t=10 and its successor B at t=20, a query at t=15 returns
    /// A, and a query at t=5 returns null.
    /// </summary>
    public TrustRoot? RootAt(DateTimeOffset atUtc)
    {
        var at = atUtc.ToUniversalTime();
        for (var link = Root; link is not null; link = link.Previous)
        {
            if (link.CreatedUtc.ToUniversalTime() <= at)
                return link;
        }
        return null;
    }

    /// <summary>
    /// If there was no root at that time, RootAt gives null and the comparison is false.
    /// </summary>
    public bool WasRoot(string keyId, DateTimeOffset atUtc) => RootAt(atUtc)?.KeyId == keyId;

    public IReadOnlyCollection<KeyEnrollment> Keys => m_keys.Values;

    public IReadOnlyList<KeyRevocation> Revocations => m_revocations;

    public IReadOnlyList<string> Findings => m_findings;

    public KeyEnrollment? Find(string keyId) =>
        m_keys.TryGetValue(keyId, out var enrollment) ? enrollment : null;

    public ECDsa? PublicKeyOf(string keyId)
    {
        var enrollment = Find(keyId);
        return enrollment is null ? null : EcdsaSignatures.ImportPublicKey(enrollment.PublicKey);
    }

    /// <summary>
    /// Checks run in order: not admitted gives Unknown, before enrolment gives NotYetEnrolled, and
    /// a revocation dated at or before the time gives Revoked. A session is also Expired at or
    /// after its expiry, and Revoked once its issuer is revoked. Example: with the issuer revoked
    /// at t=5, the session is Revoked at t=6 but still Valid at t=4 if not yet expired. Only
    /// Revoked carries over from the issuer.
    /// </summary>
    public EKeyValidity Validity(string keyId, DateTimeOffset atUtc)
    {
        var enrollment = Find(keyId);
        if (enrollment is null)
            return EKeyValidity.Unknown;

        var at = atUtc.ToUniversalTime();
        if (at < enrollment.EnrolledUtc.ToUniversalTime())
            return EKeyValidity.NotYetEnrolled;
        if (m_revocations.Any(r => r.KeyId == keyId && r.RevokedUtc.ToUniversalTime() <= at))
            return EKeyValidity.Revoked;

        if (enrollment.IssuedByKeyId is not null)
        {
            if (enrollment.ExpiresUtc is { } expires && expires.ToUniversalTime() <= at)
                return EKeyValidity.Expired;
            if (Validity(enrollment.IssuedByKeyId, at) == EKeyValidity.Revoked)
                return EKeyValidity.Revoked;
        }
        return EKeyValidity.Valid;
    }

    public bool IsRoot(string keyId) => Root is not null && Root.KeyId == keyId;

    public static string EnrollmentPayload(KeyEnrollment e)
    {
        // Times are written in UTC with the round-trip "O" format, so the same instant always
        // gives the same text whatever offset it was stored with. Changing the field order or
        // format breaks every existing signature.
        var head = string.Join('\n', new[]
        {
            "enroll",
            e.KeyId,
            e.UserId,
            e.DisplayName,
            e.Email,
            e.Method,
            e.PublicKey,
            e.EnrolledUtc.ToUniversalTime().ToString("O"),
            e.DeviceLabel ?? string.Empty,
        });
        // The chain and session sections are appended only when present, so enrolments without
        // them keep the shorter payload.
        var chain = string.IsNullOrEmpty(e.CertificateChain) ? string.Empty : "\n" + e.CertificateChain;
        var session = e.IssuedByKeyId is not null
            ? "\nsession\n" + e.IssuedByKeyId + "\n" + (e.ExpiresUtc?.ToUniversalTime().ToString("O") ?? string.Empty)
            : string.Empty;
        return head + chain + session;
    }

    /// <summary>
    /// Signed by the issuing key rather than the session key, and binds the session to its issuer
    /// and expiry.
    /// </summary>
    public static string SessionPayload(KeyEnrollment session) =>
        string.Join('\n', new[]
        {
            "session",
            session.KeyId,
            session.UserId,
            session.PublicKey,
            session.Method,
            session.EnrolledUtc.ToUniversalTime().ToString("O"),
            session.ExpiresUtc?.ToUniversalTime().ToString("O") ?? string.Empty,
            session.IssuedByKeyId ?? string.Empty,
        });

    /// <summary>
    /// A null and an empty evidence string give the same payload.
    /// </summary>
    public static string AttestationPayload(string keyId, string vetting, string attestedBy, DateTimeOffset attestedUtc, string? evidence = null) =>
        string.Join('\n', new[] { "attest", keyId, vetting, attestedBy, attestedUtc.ToUniversalTime().ToString("O") })
        + (string.IsNullOrEmpty(evidence) ? string.Empty : "\n" + evidence);

    /// <summary>
    /// Includes the outgoing root's id, so a hand-over signature cannot be reused after a different
    /// predecessor; the origin link has an empty line there.
    /// </summary>
    public static string RootPayload(TrustRoot link) =>
        string.Join('\n', new[]
        {
            "root",
            link.KeyId,
            link.UserId,
            link.DisplayName,
            link.CreatedUtc.ToUniversalTime().ToString("O"),
            link.Previous?.KeyId ?? string.Empty,
            link.Reason ?? string.Empty,
        });

    public static string RevocationPayload(KeyRevocation r) =>
        string.Join('\n', new[]
        {
            "revoke",
            r.KeyId,
            r.RevokedUtc.ToUniversalTime().ToString("O"),
            r.RevokedBy,
            r.RevokedByKeyId,
            r.Reason,
        });

    /// <summary>
    /// The id must be the one derived from the public key, so an enrolment cannot claim another
    /// key's id with its own signature. Malformed keys or signatures count as not authentic rather
    /// than throwing.
    /// </summary>
    public static bool IsEnrollmentAuthentic(KeyEnrollment e)
    {
        try
        {
            if (EcdsaSignatures.KeyIdOf(e.PublicKey) != e.KeyId)
                return false;
            return EcdsaSignatures.VerifyAny(e.PublicKey, EnrollmentPayload(e), e.Signature);
        }
        catch (FormatException)
        {
            return false;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Counts only if the attesting key was the trust root at the attestation time and is among the
    /// admitted keys.
    /// </summary>
    public bool IsAttestationAuthentic(KeyEnrollment e)
    {
        if (e.Attestation is null || e.AttestedBy is null || !e.AttestedUtc.HasValue || e.AttestedByKeyId is null)
            return false;
        if (!WasRoot(e.AttestedByKeyId, e.AttestedUtc.Value))
            return false;
        var attester = Find(e.AttestedByKeyId);
        if (attester is null)
            return false;
        return EcdsaSignatures.VerifyAny(
            attester.PublicKey,
            AttestationPayload(e.KeyId, e.Vetting, e.AttestedBy, e.AttestedUtc.Value, e.AttestationEvidence),
            e.Attestation);
    }

    /// <summary>
    /// Sessions take their issuer's vetting when the issuer is found; otherwise checks run from
    /// strongest to weakest: a root attestation gives the stated vetting, then a trusted PKI chain,
    /// then an active CLMS link if enabled, and "self-enrolled" when nothing applies.
    /// </summary>
    public string EffectiveVetting(KeyEnrollment e)
    {
        if (e.IssuedByKeyId is not null)
        {
            var issuer = Find(e.IssuedByKeyId);
            if (issuer is not null)
                return EffectiveVetting(issuer);
        }

        if (IsAttestationAuthentic(e))
            return e.Vetting;

        if (e.Method == "pki-cert" && e.Vetting == "third-party-vetted")
        {
            var chain = PkiCertSignatures.ImportChain(e.CertificateChain);
            // The leaf must carry the enrolled key; otherwise any trusted chain could be attached.
            if (chain.Count > 0 && PkiCertSignatures.PublicKeyOf(chain[0]) == e.PublicKey && PkiCertSignatures.IsMachineTrusted(chain[0], chain))
                return "third-party-vetted";
        }

        if (ClmsLinkVets)
        {
            var link = ActiveClmsLink(e);
            if (link is not null && link.Seats is { Count: > 0 })
                return "site-manager-vetted";
        }

        return "self-enrolled";
    }

    /// <summary>
    /// Sessions use their issuer's link. A link is active when it is authentic and either not
    /// withdrawn or its withdrawal does not verify.
    /// </summary>
    public ClmsIdentityLink? ActiveClmsLink(KeyEnrollment e)
    {
        if (e.IssuedByKeyId is not null)
        {
            var issuer = Find(e.IssuedByKeyId);
            return issuer is null ? null : ActiveClmsLink(issuer);
        }
        if (e.ClmsLink is null || !IsClmsLinkAuthentic(e))
            return null;
        if (!e.ClmsLink.IsWithdrawn || !IsClmsWithdrawalAuthentic(e))
            return e.ClmsLink;
        return null;
    }

    public static bool IsClmsLinkAuthentic(KeyEnrollment e)
    {
        var link = e.ClmsLink;
        // The link must be signed by the enrolled key itself.
        if (link is null || link.LinkedByKeyId != e.KeyId)
            return false;
        try
        {
            return EcdsaSignatures.VerifyAny(e.PublicKey, ClmsLinkRules.Payload(e.KeyId, link), link.Signature);
        }
        catch (FormatException)
        {
            return false;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    public bool IsClmsWithdrawalAuthentic(KeyEnrollment e)
    {
        var link = e.ClmsLink;
        if (link is null || !link.WithdrawnUtc.HasValue || link.WithdrawnByKeyId is null || link.Withdrawal is null)
            return false;
        // Only the holder, or the key that was trust root at the withdrawal time, may withdraw the
        // link, and that key must be admitted.
        if (link.WithdrawnByKeyId != e.KeyId && !WasRoot(link.WithdrawnByKeyId, link.WithdrawnUtc.Value))
            return false;
        var withdrawer = Find(link.WithdrawnByKeyId);
        if (withdrawer is null)
            return false;
        try
        {
            return EcdsaSignatures.VerifyAny(withdrawer.PublicKey, ClmsLinkRules.WithdrawalPayload(e.KeyId, link), link.Withdrawal);
        }
        catch (FormatException)
        {
            return false;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// The origin link has no predecessor and returns false here; SettleChain accepts it
    /// separately.
    /// </summary>
    public bool IsRootLinkAuthentic(TrustRoot link)
    {
        if (link.Previous is null || link.Signature is null)
            return false;
        var outgoing = Find(link.Previous.KeyId);
        // The outgoing root must be Valid at the new link's creation time, so revoking it before
        // the hand-over breaks the chain; this is why revocations feed back into settling the
        // root.
        if (outgoing is null || Validity(outgoing.KeyId, link.CreatedUtc) != EKeyValidity.Valid)
            return false;
        try
        {
            return EcdsaSignatures.VerifyAny(outgoing.PublicKey, RootPayload(link), link.Signature);
        }
        catch (FormatException)
        {
            return false;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// A session needs an issuer signature and an expiry. Its issuer must be an admitted base key
    /// of the same user, and its method must be the session method that matches the issuer's
    /// method.
    /// </summary>
    public bool IsSessionAuthentic(KeyEnrollment session)
    {
        if (session.IssuedByKeyId is null || session.IssuerSignature is null || !session.ExpiresUtc.HasValue)
            return false;
        if (!SigningTiers.IsSession(session.Method))
            return false;
        var issuer = Find(session.IssuedByKeyId);
        if (issuer is null || issuer.IssuedByKeyId is not null || issuer.UserId != session.UserId)
            return false;
        if (session.Method != SigningTiers.SessionMethodOf(issuer.Method))
            return false;
        try
        {
            return EcdsaSignatures.VerifyAny(issuer.PublicKey, SessionPayload(session), session.IssuerSignature);
        }
        catch (FormatException)
        {
            return false;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    public bool IsRevocationAuthentic(KeyRevocation r)
    {
        // Three revokers are accepted: the key itself, its issuing key, or the key that was trust
        // root at the revocation time. In every case the revoker must be admitted.
        var byIssuer = Find(r.KeyId)?.IssuedByKeyId == r.RevokedByKeyId;
        if (r.RevokedByKeyId != r.KeyId && !byIssuer && !WasRoot(r.RevokedByKeyId, r.RevokedUtc))
            return false;
        var revoker = Find(r.RevokedByKeyId);
        return revoker is not null && EcdsaSignatures.VerifyAny(revoker.PublicKey, RevocationPayload(r), r.Signature);
    }

    public static string ToJson(UserKeyFile file) => JsonSerializer.Serialize(file, Json);

    public static string ToJson(IReadOnlyList<KeyRevocation> revocations) =>
        JsonSerializer.Serialize(new RevocationFile(revocations), Json);

    public static string ToJson(TrustRoot root) => JsonSerializer.Serialize(root, Json);

    public static UserKeyFile? UserKeyFileFromJson(string json)
    {
        try
        {
            var file = JsonSerializer.Deserialize<UserKeyFile>(json, Json);
            // A file whose keys are missing gets an empty list, so callers need not check Keys for
            // null.
            return file is null ? null : file with { Keys = file.Keys ?? Array.Empty<KeyEnrollment>() };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static IReadOnlyList<KeyRevocation> RevocationsFromJson(string json)
    {
        try
        {
            // Malformed JSON gives the same empty list as a file with no revocations.
            return JsonSerializer.Deserialize<RevocationFile>(json, Json)?.Revocations ?? Array.Empty<KeyRevocation>();
        }
        catch (JsonException)
        {
            return Array.Empty<KeyRevocation>();
        }
    }

    public static TrustRoot? RootFromJson(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<TrustRoot>(json, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Follows the root chain from its origin and stops at the first hand-over that is not signed
    /// by the outgoing root; the last authentic link is the trust root.</summary>
    private TrustRoot? SettleChain(TrustRoot? root, List<string>? findings)
    {
        // Collected newest to oldest, then walked from the origin forward so each hand-over is
        // checked only after its predecessor has been accepted.
        var chain = new List<TrustRoot>();
        for (var link = root; link is not null; link = link.Previous)
            chain.Add(link);

        TrustRoot? settled = null;
        for (var i = chain.Count - 1; i >= 0; i--)
        {
            var link = chain[i];
            if (link.Previous is null)
            {
                settled = link;
                continue;
            }
            if (!IsRootLinkAuthentic(link))
            {
                findings?.Add($"The hand-over of the trust root to {link.DisplayName} on {link.CreatedUtc.ToUniversalTime():yyyy-MM-dd} is not signed by the outgoing root {link.Previous.DisplayName}, or that key was not valid then; {settled?.DisplayName ?? link.Previous.DisplayName} remains the trust root.");
                // Later links are dropped even if they are signed. Example: in A, B, C with B's
                // hand-over unsigned, A stays the root and C is ignored.
                break;
            }
            settled = link;
        }
        return settled;
    }

    /// <summary>
    /// Indented output, with null properties written rather than left out.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    /// <summary>
    /// Wraps the list so a revocation file is an object with a Revocations property rather than a
    /// bare array.
    /// </summary>
    private sealed record RevocationFile(IReadOnlyList<KeyRevocation> Revocations);
}
