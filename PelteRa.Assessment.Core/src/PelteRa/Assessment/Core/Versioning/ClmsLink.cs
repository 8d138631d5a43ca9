namespace PelteRa.Assessment.Core.Versioning;

/// <summary>
/// One licence the account holds: a feature of the product and the tag of the
/// licence under which the account holds it (Vendor_dv.ini REQ_FEATURE).
/// </summary>
public sealed record ClmsSeat(string FeatureTag, string LicenseTag, DateTimeOffset? ExpiresUtc);

/// <summary>
/// The conversion made at the moment a CLMS identity is linked: the CLMS user
/// this project account represents, proven by a synchronized sign-in made at
/// that moment, and the seats the account held then - carried forward so
/// verification stays possible once the account is disabled (DV-1.12.1 s.3.9).
/// </summary>
/// <remarks>
/// Nothing about CLMS reactivates when the account is disabled, so the link is
/// never deleted - it is withdrawn. A withdrawn link still explains every
/// execution that happened while the account was valid; the withdrawal ends
/// only the future-use path. The withdrawal is itself signed, so "the account
/// is disabled" cannot be asserted by anyone who can edit the records - an
/// unsigned withdrawal is no withdrawal at all. There is no CLMS-specific core
/// table: the ordinary ExternalIdentityLink (provider Clms) holds the
/// association, and this object is the CLMS-shaped fact packed into its JSON-LD
/// Details blob, every property in the PelteRa vocabulary (DV-1.12.5.B).
/// </remarks>
public sealed record ClmsIdentityLink(
    string Server,
    string Username,
    IReadOnlyList<ClmsSeat> Seats,
    string Fact,
    DateTimeOffset LinkedUtc,
    string LinkedBy,
    string LinkedByKeyId,
    string Signature,
    DateTimeOffset? WithdrawnUtc = null,
    string? WithdrawnBy = null,
    string? WithdrawnByKeyId = null,
    string? WithdrawnReason = null,
    string? Withdrawal = null)
{
    /// <summary>
    /// True once the CLMS account has been disabled or revoked. Executions made
    /// while it was still valid remain attributable; nothing after this
    /// instant is.
    /// </summary>
    public bool IsWithdrawn => WithdrawnUtc is not null;

    /// <summary>
    /// One sentence a human can read at point of execution: the account, the
    /// licences it held, and that the link has been withdrawn if it has.
    /// </summary>
    public string Describe()
    {
        // An empty seat list is stated in words rather than left blank, so a link resting on
        // sign-in alone still reads as a full sentence.
        var seats = Seats.Count == 0
            ? "no seat assigned"
            : $"{Seats.Count} seat(s): {string.Join(", ", Seats.Select(s => s.LicenseTag))}";
        // Dates are shown in UTC so the same link reads the same everywhere; only the day is
        // shown, so two links made on one day look alike here.
        var text = $"CLMS account {Username} on {Server}, {seats}, linked {LinkedUtc.ToUniversalTime():yyyy-MM-dd}";
        // WithdrawnUtc is non-null whenever IsWithdrawn is true, so the null-forgiving access
        // cannot throw; a null or empty reason adds no brackets at all.
        return IsWithdrawn
            ? text + $", withdrawn {WithdrawnUtc!.Value.ToUniversalTime():yyyy-MM-dd}"
                + (string.IsNullOrEmpty(WithdrawnReason) ? string.Empty : " (" + WithdrawnReason + ")")
            : text;
    }
}

/// <summary>
/// The claims the two link signatures attest, and the evidence fact a link
/// rests on.
/// </summary>
public static class ClmsLinkRules
{
    /// <summary>
    /// PKI Core v2 s.3 product evidence basis, verbatim. An interactive
    /// synchronized sign-in of THIS CLMS user is authoritative proof that
    /// the account is active - nothing else is required, and that is what is
    /// recorded. Section 7 changes nothing prospectively.
    /// </summary>
    public const string FACT_SIGN_IN = "interactive-sign-in";

    /// <summary>
    /// PKI Core v2 s.10, applied because the account holds a seat
    /// (Vendor_dv.ini ";;seats" shows one ASSIGNED_SEAT_* per licence). An
    /// interactive synchronized sign-in of THIS user AND an active seat
    /// assignment both prove account activity. Sufficient, not necessary: the
    /// equivalent-server-API alternative is implementable only where CLMS
    /// exposes a seat API, which the published REST surface does not. Never
    /// treated as a single combined boolean (s.10.5).
    /// </summary>
    public const string FACT_SEAT = "interactive-sign-in+seat-assignment";

    /// <summary>
    /// Any seat at all selects the stronger combined fact; with zero seats the link rests on the
    /// sign-in alone. The fact is chosen from the seats, so the fact and seat list recorded
    /// together must agree.
    /// </summary>
    public static string FactOf(IReadOnlyList<ClmsSeat> seats)
        => seats.Count > 0 ? FACT_SEAT : FACT_SIGN_IN;

    /// <summary>Every attested property, ordered and newline separated, so the
    /// verifier rebuilds byte-for-byte what was signed.</summary>
    public static string Payload(string keyId, ClmsIdentityLink link)
        => string.Join('\n',
            "clms-link",
            keyId,
            link.Server,
            link.Username,
            string.Join(',', link.Seats.Select(s =>
                s.FeatureTag + ":" + s.LicenseTag + ":"
                + (s.ExpiresUtc?.ToUniversalTime().ToString("O") ?? string.Empty))),
            link.Fact,
            link.LinkedUtc.ToUniversalTime().ToString("O"),
            link.LinkedBy,
            link.LinkedByKeyId);

    /// <summary>The withdrawal's own payload - as with
    /// <see cref="EcdsaSignatures.SignOffPayload"/>, what is signed never includes its own
    /// signature.</summary>
    public static string WithdrawalPayload(string keyId, ClmsIdentityLink link)
        => string.Join('\n',
            "clms-unlink",
            keyId,
            link.Signature,
            link.WithdrawnUtc?.ToUniversalTime().ToString("O") ?? string.Empty,
            link.WithdrawnBy ?? string.Empty,
            link.WithdrawnByKeyId ?? string.Empty,
            link.WithdrawnReason ?? string.Empty);
}
