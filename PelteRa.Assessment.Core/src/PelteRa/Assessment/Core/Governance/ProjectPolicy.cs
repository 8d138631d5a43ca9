namespace PelteRa.Assessment.Core.Governance;

using PelteRa.Assessment.Core.Versioning;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// The project's access policy, distributed with the project.
/// Role → capability mappings, per-subject grants, and per-capability requirements —
/// including which approver tier a sign-off must come from.
///
/// Lives beside the project, versioned and diffable like the documents themselves.
/// A project without a policy file is governed by DefaultRoles below.
///
/// The signature block is declared here, but the content hash deliberately excludes it.
/// </summary>
public sealed record ProjectPolicy(
    int Version,
    IReadOnlyDictionary<string, IReadOnlyList<string>> Roles,
    IReadOnlyDictionary<string, PolicyRequirement> Requirements,
    IReadOnlyList<PolicyGrant> Grants,
    PolicySignature? Signature,
    string? RequireSignedCommits = null,
    // Delegation constraints, distributed with the governance material. Both
    // nullable so existing policies load unchanged (old clients ignore the fields).
    int? MaxDelegationDays = null,
    bool? ClmsLinkVets = null)
{
    public const int CURRENT_VERSION = 1;

    /// <summary>
    /// Whether merge commits must be signed, opt-in. The key is part of the
    /// hashed payload, so a change to it changes the content hash. "off" (default,
    /// absent) adds nothing to the hash.
    /// </summary>
    public const string SIGNED_COMMITS_OFF = "off";

    /// <summary>
    /// Only the governance-chain merges need to be signed; routine review merges need
    /// no signing infrastructure.
    /// </summary>
    public const string SIGNED_COMMITS_GOVERNED = "governed";

    public const string SIGNED_COMMITS_ALL = "all";

    /// <summary>
    /// The longest delegation accepted. A project sets its own ceiling here;
    /// non-positive/absent means 90 days.
    /// </summary>
    public int MaxDelegationDaysOrDefault
        => MaxDelegationDays is > 0 and var days ? days : DelegationRules.DEFAULT_MAX_DAYS;

    /// <summary>
    /// Opt-in vet↔code linking — a VetAccepted approval must then name the file
    /// whose bytes the vet was performed upon, or the approval is refused.
    /// </summary>
    public bool ClmsLinkVetsOrDefault => ClmsLinkVets == true;

    /// <summary>Unknown or absent values read as "off".</summary>
    public string SignedCommitsRequirement => RequireSignedCommits switch
    {
        SIGNED_COMMITS_GOVERNED => SIGNED_COMMITS_GOVERNED,
        SIGNED_COMMITS_ALL => SIGNED_COMMITS_ALL,
        _ => SIGNED_COMMITS_OFF,
    };

    /// <summary>
    /// "*" is stored as a literal capability here, and this file gives it no special meaning.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> DefaultRoles { get; } =
        new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal)
        {
            ["Reader"] = new[] { "document.read" },
            ["Author"] = new[] { "document.read", "document.edit", "document.configure", "review.request" },
            ["Reviewer"] = new[] { "document.read", "review.request", "review.reopen" },
            ["Approver"] = new[] { "document.read", "review.approve", "review.reopen", "baseline.sign" },
            ["Auditor"] = new[] { "document.read", "evidence.export" },
            ["Owner"] = new[] { "*" },
        };

    /// <summary>
    /// Never writes null members too, so a saved policy lists every field explicitly.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    /// <summary>
    /// The defaults have no requirements, no grants and no signature.
    /// </summary>
    public static ProjectPolicy Defaults() => new(CURRENT_VERSION, DefaultRoles,
        new Dictionary<string, PolicyRequirement>(StringComparer.Ordinal),
        Array.Empty<PolicyGrant>(), Signature: null);

    /// <summary>
    /// An unknown role grants nothing rather than throwing. Matching is ordinal and case-sensitive.
    /// </summary>
    public IReadOnlyList<string> CapabilitiesOfRole(string role)
        => Roles.TryGetValue(role, out var capabilities) ? capabilities : Array.Empty<string>();

    /// <summary>Minimum approver tier for a capability; 0 when the policy is silent.</summary>
    public int RequiredTier(string capability)
        => Requirements.TryGetValue(capability, out var requirement) ? requirement.MinimumTier : 0;

    /// <summary>
    /// A missing requirement reads as tier 0, one signer, no author exclusion, no diversity and no
    /// timeout, which is the same set of values ContentHash leaves out.
    /// </summary>
    public PolicyRequirement RequirementOf(string capability)
        => Requirements.TryGetValue(capability, out var requirement)
            ? requirement
            : new PolicyRequirement(0, 1, false, null, null);

    /// <summary>
    /// Deterministic digest of the content that affects authorization. Signature
    /// deliberately excluded: the hash binds the payload; the signature binds the
    /// author of the payload.
    /// </summary>
    public string ContentHash
    {
        get
        {
            var builder = new StringBuilder();
            // The version leads the payload, so the same content under another version number
            // yields a different hash.
            builder.Append("policy\n").Append(Version).Append('\n');
            // Every collection is sorted ordinally before appending, so dictionary or file order
            // never changes the digest.
            foreach (var role in Roles.OrderBy(r => r.Key, StringComparer.Ordinal))
                builder.Append("role\t").Append(role.Key).Append('\t')
                    .Append(string.Join(',', role.Value.OrderBy(c => c, StringComparer.Ordinal))).Append('\n');
            foreach (var requirement in Requirements.OrderBy(r => r.Key, StringComparer.Ordinal))
            {
                builder.Append("requires\t").Append(requirement.Key).Append('\t')
                    .Append(requirement.Value.MinimumTier);
                // Defaults such as one signer, no author exclusion, no diversity and no timeout
                // add nothing, so a requirement that states only its tier hashes the same as
                // before these fields existed.
                if (requirement.Value.MinimumSigners > 1)
                    builder.Append("\tsigners=").Append(requirement.Value.MinimumSigners);
                if (requirement.Value.AuthorExclusion)
                    builder.Append("\tauthor-excluded");
                if (!string.IsNullOrEmpty(requirement.Value.RoleDiversity))
                    builder.Append("\tdiversity=").Append(requirement.Value.RoleDiversity);
                if (requirement.Value.PendingTimeoutHours is { } hours)
                    builder.Append("\ttimeout=").Append(hours);
                builder.Append('\n');
            }
            // Drift in the merge-trust requirement changes this hash. Only
            // non-default values are written: unsigned policies keep their hashes, and
            // off↔governed / governed↔all flips are both detectable transitions.
            if (SignedCommitsRequirement != SIGNED_COMMITS_OFF)
                builder.Append("signed-commits\t").Append(SignedCommitsRequirement).Append('\n');
            // Both constraints are written only when set (same unsigned-hash reasoning).
            if (MaxDelegationDays is > 0)
                builder.Append("max-delegation-days\t").Append(MaxDelegationDays).Append('\n');
            if (ClmsLinkVets == true)
                builder.Append("clms-link-vets\ttrue\n");
            // Grants are ordered by user, then scope, so one user's differently scoped grants hash
            // the same whatever their file order.
            foreach (var grant in Grants.OrderBy(g => g.UserId, StringComparer.Ordinal)
                .ThenBy(g => g.Scope ?? string.Empty, StringComparer.Ordinal))
            {
                // Excludes, ValidFrom and ValidUntil append a field only when present, so grants
                // without them keep the shape they hashed to before.
                builder.Append("grant\t").Append(grant.UserId).Append('\t').Append(grant.DisplayName).Append('\t')
                    .Append(string.Join(',', grant.Roles.OrderBy(r => r, StringComparer.Ordinal))).Append('\t')
                    .Append(string.Join(',', grant.Capabilities.OrderBy(c => c, StringComparer.Ordinal))).Append('\t')
                    // A differently-scoped, time-bounded, or exclusion-carrying
                    // grant is a different grant.
                    .Append(grant.Scope ?? string.Empty).Append('\t')
                    .Append(grant.MinimumTierOverride?.ToString() ?? string.Empty)
                    .Append(grant.Excludes is { Count: > 0 }
                        ? "\t" + string.Join(',', grant.Excludes.OrderBy(x => x, StringComparer.Ordinal))
                        : string.Empty)
                    .Append(grant.ValidFrom is { } from ? "\tfrom=" + from.ToUniversalTime().ToString("O") : string.Empty)
                    .Append(grant.ValidUntil is { } until ? "\tuntil=" + until.ToUniversalTime().ToString("O") : string.Empty)
                    .Append('\n');
            }
            // FileHash.Sha256 digests the assembled text, so any change to its layout changes
            // every existing policy hash.
            return FileHash.Sha256(builder.ToString());
        }
    }

    public static string ToJson(ProjectPolicy policy) => JsonSerializer.Serialize(policy, Json);

    public static ProjectPolicy? FromJson(string json)
    {
        try
        {
            var policy = JsonSerializer.Deserialize<ProjectPolicy>(json, Json);
            // Deserializing the literal "null" gives null, and it is reported the same way as
            // malformed JSON.
            if (policy is null) return null;
            // Role lists arrive as JSON arrays; normalize to read-only lists.
            return policy with
            {
                Roles = new Dictionary<string, IReadOnlyList<string>>(policy.Roles ?? new Dictionary<string, IReadOnlyList<string>>(), StringComparer.Ordinal),
                Requirements = new Dictionary<string, PolicyRequirement>(policy.Requirements ?? new Dictionary<string, PolicyRequirement>(), StringComparer.Ordinal),
                Grants = (policy.Grants ?? Array.Empty<PolicyGrant>())
                    .Select(g => g with
                    {
                        Roles = g.Roles ?? Array.Empty<string>(),
                        Capabilities = g.Capabilities ?? Array.Empty<string>(),
                        // Normalize the scope spellings once, at the boundary,
                        // so the hash and the covering check cannot drift apart.
                        Scope = NormalizeScope(g.Scope),
                        Excludes = NormalizeExcludes(g.Excludes)
                    }).ToList(),
            };
        }
        catch (JsonException)
        {
            // Any malformed JSON yields null rather than an exception, and callers must handle
            // that.
            return null;
        }
    }

    /// <summary>
    /// Scope normalization: "src/auth/" and "src/auth" name the same scope, and a
    /// stray separator must not change the content hash. Empty = unscoped = the whole project.
    /// </summary>
    public static string? NormalizeScope(string? scope)
    {
        if (string.IsNullOrWhiteSpace(scope)) return null;
        // Trim runs before Trim('/'), so " /src/auth/ " becomes "src/auth".
        var normalized = scope.Replace('\\', '/').Trim().Trim('/');
        return normalized.Length == 0 ? null : normalized;
    }

    /// <summary>Normalized and de-duplicated; empty/null carves nothing.</summary>
    public static IReadOnlyList<string>? NormalizeExcludes(IEnumerable<string>? excludes)
    {
        if (excludes is null) return null;
        // Each exclusion is normalized like a scope, so blank entries drop out. "src/Auth/" and
        // "src\auth" collapse to one entry under the case-insensitive Distinct, and the first
        // spelling is kept.
        var normalized = excludes
            .Select(NormalizeScope).Where(x => x is not null).Select(x => x!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // An empty list becomes null, so "no exclusions" has one representation for the hash and
        // for the covering check.
        return normalized.Count == 0 ? null : normalized;
    }

    /// <summary>
    /// Does a grant's scope cover a path? Case-insensitive directory-prefix containment,
    /// with either slash direction. A null scope covers everything; a null path is
    /// NOT covered.
    /// </summary>
    public static bool ScopeCovers(string? scope, string? path)
    {
        var normalizedScope = NormalizeScope(scope);
        // An absent, blank or all-separator scope such as "/" normalizes to null, and null means
        // the whole project.
        if (normalizedScope is null) return true;
        if (path is null) return false;

        // The path gets the same separator and trim rules as the scope, so "\src\auth\x.cs" and
        // "src/auth/x.cs" compare alike.
        var normalizedPath = path.Replace('\\', '/').Trim().Trim('/');
        // The "/" suffix keeps "src/auth" from covering "src/authz/x.cs". Exact equality lets a
        // scope cover the folder path itself.
        return normalizedPath.Equals(normalizedScope, StringComparison.OrdinalIgnoreCase)
            || normalizedPath.StartsWith(normalizedScope + "/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Covered by the scope AND not carved out by any exclusion.</summary>
    public static bool ScopeCovers(string? scope, IReadOnlyList<string>? excludes, string? path)
    {
        if (!ScopeCovers(scope, path)) return false;
        // A null path is already rejected by the scoped check above unless the scope is null, so a
        // null path only reaches here under an unscoped grant, and then it is covered.
        if (path is null || excludes is null) return true;

        // An exclusion is tested with the same prefix rule as a scope. Exclusion "src/auth/keys"
        // carves out "src/auth/keys/a.cs" and "src/auth/keys" itself, but not
        // "src/auth/keysets/a.cs".
        return !excludes.Any(excluded => ScopeCovers(excluded, path));
    }
}
