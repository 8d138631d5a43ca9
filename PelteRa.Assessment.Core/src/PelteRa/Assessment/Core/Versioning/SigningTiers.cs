using System.Linq;

namespace PelteRa.Assessment.Core.Versioning;

/// <summary>
/// The identifiers of the signing methods, and what they mean where a person reads them
/// rather than where the program does.
///
/// An identifier is written into the record, so a record keeps naming the method that
/// produced it once a copy of the software carries another one or none. Two things
/// follow from that rule: a method's meaning never changes, and a method is retired
/// with the identifier it used rather than reusing it.
///
/// The tier belongs to the method and the count does not: how many levels there are is
/// whatever the list of levels holds today, and a method added later extends it without
/// any caller having to be taught about it.
/// </summary>
public static class SigningTiers
{
    /// <summary>Recorded with no cryptographic key at all.</summary>
    public const string CLAIMED = "claimed";

    /// <summary>The same tier as <see cref="CLAIMED"/>, under the word that wrote it into
    /// records made by this tier before its name was settled.</summary>
    public const string LEGACY_MOCK = "mock";

    /// <summary>A private key held in a passphrase-protected file on the signer's
    /// machine.</summary>
    public const string LOCAL_PASSPHRASE = "local-passphrase";

    /// <summary>A private key bound to one Windows user account.</summary>
    public const string DPAPI_CNG = "dpapi-cng";

    /// <summary>A private key held in the machine's TPM and unlocked per signature.</summary>
    public const string TPM_HELLO = "tpm-hello";

    /// <summary>A private key held on a hardware security token.</summary>
    public const string HARDWARE_TOKEN = "hardware-token";

    /// <summary>A signature made with a certificate issued by a certificate authority.</summary>
    public const string PKI_CERT = "pki-cert";

    /// <summary>
    /// What a method's name carries on one signature when a time-limited session key made
    /// it rather than the key itself. The suffix goes on the name and not in front of it,
    /// so code that asks what tier a method is reaches the same place for a session-signed
    /// record that it reaches for a directly-signed one.
    /// </summary>
    public const string SESSION_SUFFIX = "/session";

    /// <summary>
    /// The caveat added wherever a set of signatures includes one made with a session key.
    /// </summary>
    public const string SESSION_CAVEAT =
        "Some of these signatures were made with a time-limited session key that the signer " +
        "issued once with their own key; within its window it signed without a further " +
        "prompt, so it shows the signer's unlocked session, not a fresh act of theirs.";

    // How a key's enrollment was vetted, as recorded beside the signature.
    public const string VETTING_SELF = "self-enrolled";
    /// <summary>
    /// These vetting identifiers are written into records. ParseVetting reads any spelling it does
    /// not match as self-enrolled, so renaming one would quietly lower every record already
    /// carrying it.
    /// </summary>
    public const string VETTING_SITE_MANAGER = "site-manager-vetted";
    public const string VETTING_THIRD_PARTY = "third-party-vetted";

    /// <summary>
    /// Assurance adds no vetting to a claimed signature because this text already says everything
    /// that level can.
    /// </summary>
    public const string CLAIMED_CAVEAT =
        "These signatures are recorded locally against the signed contents. They show that " +
        "the contents have not changed since they were signed; they do not prove who " +
        "signed them, because no certificate or cryptographic identity is involved.";

    /// <summary>Whether a method id is a session method — a keyed method's <c>/session</c>
    /// spelling, which signs with a key its own key had to create first.</summary>
    public static bool IsSession(string? method) =>
        method is not null && method.EndsWith(SESSION_SUFFIX, StringComparison.Ordinal);

    /// <summary>
    /// The keyed method a session method's key certifies — the part before the suffix —
    /// and every other method handed straight back. A null method gives an empty string.
    /// </summary>
    public static string BaseMethod(string? method) =>
        method is null ? string.Empty : IsSession(method)
            ? method[..^SESSION_SUFFIX.Length] : method;

    /// <summary>
    /// The session spelling of a keyed method — the inverse of
    /// <see cref="BaseMethod"/>. Throws where the method is not keyed or is already a
    /// session — a double suffix would be a spelling that names a signature which cannot
    /// exist.
    /// </summary>
    public static string SessionMethodOf(string method)
    {
        // IsKeyed strips the session suffix before looking up the tier, so a session spelling
        // still counts as keyed. The second test is what stops a double suffix. For example,
        // "tpm-hello" gives "tpm-hello/session", while "tpm-hello/session", "claimed", "mock" and
        // any unknown identifier all throw.
        if (!IsKeyed(method) || IsSession(method))
        {
            throw new ArgumentException(
                $"'{method}' cannot issue a session key.", nameof(method));
        }

        return method + SESSION_SUFFIX;
    }

    /// <summary>The tier an identifier belongs to, or <c>null</c> for an identifier this
    /// version does not know. A session signature answers AS its underlying method
    /// (<see cref="BaseMethod"/>) rather than as an unknown spelling — it is the same
    /// key, only delegated.</summary>
    public static ESigningTier? TierOf(string? method) => BaseMethod(method) switch
    {
        CLAIMED or LEGACY_MOCK => ESigningTier.Claimed,
        LOCAL_PASSPHRASE => ESigningTier.LocalPassphrase,
        DPAPI_CNG => ESigningTier.DpapiCng,
        TPM_HELLO => ESigningTier.TpmHello,
        HARDWARE_TOKEN => ESigningTier.HardwareToken,
        PKI_CERT => ESigningTier.PkiCert,
        _ => null,
    };

    /// <summary>The identifier recorded with a signature taken at this tier.</summary>
    public static string MethodOf(ESigningTier tier) => tier switch
    {
        ESigningTier.Claimed => CLAIMED,
        ESigningTier.LocalPassphrase => LOCAL_PASSPHRASE,
        ESigningTier.DpapiCng => DPAPI_CNG,
        ESigningTier.TpmHello => TPM_HELLO,
        ESigningTier.HardwareToken => HARDWARE_TOKEN,
        ESigningTier.PkiCert => PKI_CERT,
        _ => throw new ArgumentOutOfRangeException(nameof(tier)),
    };

    /// <summary>Whether the tier holds key material rather than simply recording a claim.</summary>
    public static bool IsKeyed(string? method) =>
        TierOf(method) is { } tier && tier != ESigningTier.Claimed;

    /// <summary>The level as a heading can carry it: the level number followed by its
    /// method identifier.</summary>
    public static string Label(ESigningTier tier) => $"Level {(int)tier} ({MethodOf(tier)})";

    /// <summary>
    /// What an identifier is in words a person would use. An unknown identifier is
    /// returned unchanged on purpose: a record written by a later version names a method
    /// this one does not have, and losing the name in that case would turn the difference
    /// between two versions into silence.
    /// </summary>
    public static string Describe(string? method)
    {
        // Null, empty and whitespace-only identifiers show as a dash before any tier lookup, so a
        // blank value is never echoed as though it were a method name.
        if (string.IsNullOrWhiteSpace(method))
        {
            return "—";
        }

        // TierOf looks past the session suffix, so a session spelling picks up its base method's
        // wording here, and the session note is appended below rather than given its own entry.
        var meaning = TierOf(method) switch
        {
            ESigningTier.Claimed => "Signed locally (no certificate)",
            ESigningTier.LocalPassphrase => "Signed with a passphrase-protected key on the signer's computer",
            ESigningTier.DpapiCng => "Signed with a key bound to the signer's Windows account",
            ESigningTier.TpmHello => "Signed with a TPM-protected key, unlocked per signature",
            ESigningTier.HardwareToken => "Signed with a hardware security token",
            ESigningTier.PkiCert => "Signed with a certificate issued by a certificate authority",
            _ => method,
        };

        // The check is on the suffix alone, not on whether the tier was recognised.
        return IsSession(method)
            ? meaning + ", through a time-limited session key that key issued"
            : meaning;
    }

    /// <summary>
    /// What a vetting level is named, in the same identifier form the methods use —
    /// it lands in a manifest and what it says outlives the build that wrote it.
    /// </summary>
    public static string VettingId(EVetting vetting) => vetting switch
    {
        EVetting.SelfEnrolled => VETTING_SELF,
        EVetting.SiteManagerVetted => VETTING_SITE_MANAGER,
        EVetting.ThirdPartyVetted => VETTING_THIRD_PARTY,
        _ => throw new ArgumentOutOfRangeException(nameof(vetting)),
    };

    /// <summary>
    /// A recorded identifier back into the level it names. An identifier this build does
    /// not know, or none at all, resolves to <see cref="EVetting.SelfEnrolled"/> — the safe
    /// direction: an unknown identifier never raises the level.
    /// </summary>
    public static EVetting ParseVetting(string? vetting) => vetting switch
    {
        VETTING_SITE_MANAGER => EVetting.SiteManagerVetted,
        VETTING_THIRD_PARTY => EVetting.ThirdPartyVetted,
        _ => EVetting.SelfEnrolled,
    };

    /// <summary>
    /// What a signature's level means, as shown beside it wherever a person sees it. The
    /// level is the key's handling and the vetting is the check at enrollment, and they
    /// are said together rather than averaged into one mark.
    ///
    /// A claimed signature carries no vetting of its own — every word it could add is in
    /// <see cref="CLAIMED_CAVEAT"/>. An unknown identifier is returned unchanged, and an
    /// empty one as a dash.
    /// </summary>
    public static string Assurance(string? method, string? vetting)
    {
        // TierOf already maps a session spelling to its base method's tier, so a session signature
        // reaches the same level as a direct one.
        var tier = TierOf(method);
        if (tier is null)
        {
            // An unknown identifier keeps its own text and gets no vetting appended, because this
            // build cannot say what vetting would mean for it.
            return string.IsNullOrWhiteSpace(method) ? "—" : method;
        }

        // A claimed signature returns its label alone. Any vetting value recorded beside it is
        // ignored.
        if (tier == ESigningTier.Claimed)
        {
            return Label(ESigningTier.Claimed);
        }

        // A session signature answers at its key's level, with the session noted beside
        // the underlying method.
        var name = IsSession(method) ? $"Level {(int)tier.Value} ({BaseMethod(method)}, session key)"
            : Label(tier.Value);

        // The vetting is parsed and then written back as an identifier, so a missing or
        // unrecognised value shows as "self-enrolled" and never as the raw recorded text. For
        // example, ("dpapi-cng/session", null) gives "Level n (dpapi-cng, session key),
        // self-enrolled", where n is that tier's enumeration value.
        return $"{name}, {VettingId(ParseVetting(vetting))}";
    }

    /// <summary>
    /// The caveat for a set of signatures is the caveat for the weakest level among them:
    /// a mixture of levels is only as strong as its weakest member. Methods this build
    /// does not know are ignored rather than counted — an unknown one may well be
    /// stronger, and counting it as weakest would caveat a record that might not be.
    /// </summary>
    public static string Caveat(IEnumerable<string?> methods)
    {
        // "Weakest" means the lowest enumeration value, so this depends on the tiers being
        // declared weakest first. If the set is empty, or holds only unknown or null methods, this
        // stays null.
        ESigningTier? weakest = null;
        foreach (var method in methods)
        {
            if (TierOf(method) is { } tier && (weakest is null || tier < weakest))
            {
                weakest = tier;
            }
        }

        // When no method is recognised there is no caveat to give, so the result is an empty
        // string rather than any level's text.
        if (weakest is null)
        {
            return string.Empty;
        }

        // The caveat comes from the lowest known tier only. Stronger tiers in the same set add
        // nothing to it.
        var caveat = CaveatFor(weakest.Value);

        // A session signature counts under its base method's tier, so the fact that a
        // session key made it is added to the caveat here.
        return methods.Any(IsSession) ? caveat + " " + SESSION_CAVEAT : caveat;
    }

    /// <summary>
    /// Each text states what the level shows and where its limit lies. A tier without a case here
    /// gives an empty string, and Caveat passes that through unchanged.
    /// </summary>
    public static string CaveatFor(ESigningTier tier) => tier switch
    {
        ESigningTier.Claimed => CLAIMED_CAVEAT,

        ESigningTier.LocalPassphrase =>
            "These signatures were made with a private key kept in a passphrase-protected " +
            "file on the signer's computer. They show that the contents have not changed " +
            "since signing and that whoever signed held that key and its passphrase; a copy " +
            "of the file, used elsewhere with the passphrase, would sign just as well. Who " +
            "the key belongs to rests on its enrollment record and on whoever vetted it.",

        ESigningTier.DpapiCng =>
            "These signatures were made with a private key bound to the signer's Windows " +
            "account on one computer. They show that the contents have not changed since " +
            "signing and that the signature was made while signed in to that account; " +
            "software running under the same account could have made it silently. Who the " +
            "key belongs to rests on its enrollment record and on whoever vetted it.",

        ESigningTier.TpmHello =>
            "These signatures were made with a private key held in the computer's TPM and " +
            "unlocked for each signature. They show that the contents have not changed " +
            "since signing and that someone unlocked that computer's key at that moment; " +
            "they identify the computer, not the person, beyond the enrollment record and " +
            "whoever vetted it.",

        ESigningTier.HardwareToken =>
            "These signatures were made with a private key held in a hardware security token " +
            "and released by its holder for each signature. They show that the contents have " +
            "not changed since signing and that the token's holder signed; who holds the " +
            "token rests on its enrollment record and on whoever vetted it.",

        ESigningTier.PkiCert =>
            "These signatures were made with a certificate issued by a certificate " +
            "authority. They show that the contents have not changed since signing; who " +
            "signed rests on the authority that issued the certificate and on its own " +
            "revocation records, which this tool does not consult.",

        _ => string.Empty,
    };

    /// <summary>
    /// Every tier this version knows, weakest first. Generated from the enumeration rather
    /// than written out, so a method added later is already in the list.
    /// </summary>
    public static IReadOnlyList<ESigningTier> All { get; } = Enum.GetValues<ESigningTier>()
        .OrderBy(t => (int)t).ToList();
}
