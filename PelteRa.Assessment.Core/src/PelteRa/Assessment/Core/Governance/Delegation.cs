using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelteRa.Assessment.Core.Governance;

/// <summary>
/// Standing to act as someone else, for a stated time.
///
/// <para>
/// A person travels. Somebody still has to be able to approve while they are on a plane,
/// and "lend them your machine" is the answer deployments already know is wrong. So a
/// delegation names: who, to which identifier; what of theirs; from when, until when; and
/// — always — why, on record.
/// </para>
///
/// <para>
/// It is signed by its delegator. A delegation on its own is only an assertion; what makes
/// it admissible is that the delegator's key signed it and that the policy says that key
/// may stand in. Delegations are append-only and versioned — a policy version carries none
/// of its own, and is never rewritten.
/// </para>
/// </summary>
public sealed record Delegation(
    string Id,
    string DelegatorId,
    string DelegatorName,
    string DelegateId,
    string DelegateName,
    IReadOnlyList<string> Capabilities,
    string? Scope,
    DateTimeOffset FromUtc,
    DateTimeOffset UntilUtc,
    string Reason,
    DateTimeOffset CreatedUtc,
    PolicySignature Signature,
    string? RevokedBy = null,
    string? RevokedById = null,
    DateTimeOffset? RevokedUtc = null,
    string? RevocationReason = null,
    PolicySignature? RevocationSignature = null)
{
    public string Describe() => $"delegation {Id} from {DelegatorName}, {FromUtc.ToUniversalTime():yyyy-MM-dd} to {UntilUtc.ToUniversalTime():yyyy-MM-dd}";
}

/// <summary>Validation and the canonical form a delegation and a revocation are signed over.</summary>
public static class DelegationRules
{
    /// <summary>
    /// A delegation defaults to 90 days. Anything over that needs <i>Force</i>, and the
    /// force is on record — going around the rules is always possible, it is never quiet.
    ///
    /// Present here so every caller says the same thing.
    /// </summary>
    public const int DEFAULT_MAX_DAYS = 90;

    /// <summary>What the delegator's key signs. Fixes the meaning; full form below.</summary>
    public const string INTENT = "delegation";

    /// <summary>
    /// Ownership and the policy itself are not delegable.
    ///
    /// Ownership is an identity, not a key — nothing can stand in for it, and the rule that a
    /// project must always have an owner would stop meaning anything if it could be arranged.
    /// Policy is refused because a delegate approving a policy change would approve their own
    /// authority, which is the one thing this system exists to trace. Waivers DO delegate;
    /// granting them away is the point.
    /// </summary>
    public static bool IsDelegable(string capability)
        => capability != Capabilities.PolicyEdit && capability != Capabilities.Any
           && Capabilities.IsKnown(capability);

    /// <summary>What the delegator's key signs. He makes the mark, because it is his key.</summary>
    public static string Payload(Delegation d)
    {
        // Fields are joined with a newline, so a reason or name that itself contains one can shift
        // where the fields appear to split.
        const char SEP = '\n';
        // Capabilities are sorted ordinally so the same set signs identically in any order; scope
        // is normalized so equivalent spellings sign alike. Times go to UTC round-trip form, so
        // the same instant entered with a different offset yields the same text. Changing field
        // order or content invalidates every existing signature.
        return string.Join(SEP,
            INTENT,
            d.Id,
            d.DelegatorId,
            d.DelegateId,
            d.DelegateName,
            string.Join(',', d.Capabilities.OrderBy(c => c, StringComparer.Ordinal)),
            ProjectPolicy.NormalizeScope(d.Scope) ?? string.Empty,
            d.FromUtc.ToUniversalTime().ToString("O"),
            d.UntilUtc.ToUniversalTime().ToString("O"),
            d.Reason,
            d.CreatedUtc.ToUniversalTime().ToString("O"));
    }

    /// <summary>
    /// What the REVOKER's key signs — and not the delegator's.
    ///
    /// It is a separate payload on purpose. The delegation itself was the delegator's to sign;
    /// ending it is the revoker's, who may be the delegator or may be holding his place until a
    /// deputy is named. One signature over both would commit a third person to a window he did
    /// not choose.
    ///
    /// The delegation's id is part of it — a signature taken for one delegation does
    /// not stand over a different one.
    /// </summary>
    public static string RevocationPayload(Delegation d)
    {
        // A distinct leading tag keeps a revocation signature from verifying as a delegation
        // signature over the same text.
        const char SEP = '\n';
        return string.Join(SEP,
            "delegation-revocation",
            d.Id,
            d.RevokedById ?? string.Empty,
            d.RevokedUtc?.ToUniversalTime().ToString("O") ?? string.Empty,
            d.RevocationReason ?? string.Empty);
    }

    /// <summary>
    /// From is inclusive and Until exclusive: with From 1 March and Until 31 March, the instant 31
    /// March 00:00 is already outside. A revocation counts only from its own instant on, so acts
    /// before it still stand.
    /// </summary>
    public static bool IsActive(Delegation d, DateTimeOffset atUtc)
        => d.FromUtc <= atUtc
           && atUtc < d.UntilUtc
           && (d.RevokedUtc is not { } r || r > atUtc);

    /// <summary>
    /// Only four hex characters of randomness, for example "D-20240301-a3f9": 65,536 possibilities
    /// per UTC day, so ids are short but not guaranteed unique.
    /// </summary>
    public static string NewId(DateTimeOffset nowUtc)
        => $"D-{nowUtc.ToUniversalTime():yyyyMMdd}-{System.Guid.NewGuid().ToString("N")[..4]}";

    /// <summary>
    /// One delegation per file, in a folder. A project file would be a second central file
    /// to collide on; a folder of them is what the rest of the governance already does.
    /// </summary>
    public static string ToJson(Delegation d) => JsonSerializer.Serialize(d, Json);

    /// <summary>
    /// Malformed JSON yields null instead of throwing; callers must treat null as "not a
    /// delegation".
    /// </summary>
    public static Delegation? FromJson(string json)
    {
        try
        {
            var d = JsonSerializer.Deserialize<Delegation>(json, Json);
            // A file without capabilities gives an empty list rather than null, so Contains checks
            // in the evaluator do not throw; scope is normalized on load the same way Payload
            // normalizes it.
            return d is null ? null : d with
            {
                Capabilities = d.Capabilities ?? System.Array.Empty<string>(),
                Scope = ProjectPolicy.NormalizeScope(d.Scope),
            };
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Never ignoring defaults writes revocation fields as explicit nulls, so every file has the
    /// same shape.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };
}
