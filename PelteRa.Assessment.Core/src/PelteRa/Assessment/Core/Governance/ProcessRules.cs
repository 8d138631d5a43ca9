/*
 * Checks signatures against a policy requirement in two ways. JudgeSignature decides whether a
 * candidate may add the next signature, and AuditSigners reviews a signature set already recorded.
 * Both share SamePerson for identity and HoldsRole for the role rule, and any waiver lowers the
 * count needed. The resolveUserId callback maps a signature's key id and name to a user id so that
 * HoldsRole can match it against grants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelteRa.Assessment.Core.Versioning;

namespace PelteRa.Assessment.Core.Governance;

public static class ProcessRules
{
    /// <summary>
    /// Key ids decide only when both sides have one; otherwise the display names must match
    /// exactly, case included, so a keyed and an unkeyed signature by one person match only by
    /// name.
    /// </summary>
    public static bool SamePerson(string? keyIdA, string nameA, string? keyIdB, string nameB)
        => keyIdA != null && keyIdB != null ? keyIdA == keyIdB : string.Equals(nameA, nameB, StringComparison.Ordinal);

    /// How many reviewers a rule wants; a waiver under it needs one.
    public static int RequiredSigners(PolicyRequirement rule, bool underWaiver)
        => underWaiver ? 1 : Math.Max(1, rule.MinimumSigners);

    /// <summary>
    /// Text appears only when more than one signature is needed. For example, with 3 required and
    /// one earlier signer, it reads "Requires 3 signatures. 1 of 3 collected (name, date)." The
    /// date is in UTC, as yyyy-MM-dd.
    /// </summary>
    public static string Progress(IReadOnlyList<ApprovalRecord> existing, int required)
    {
        if (required <= 1) return string.Empty;
        var names = existing.Count == 0 ? string.Empty
            : " (" + string.Join(", ", existing.Select(a => $"{a.Name}, {a.SignedUtc.ToUniversalTime():yyyy-MM-dd}")) + ")";
        return $"Requires {required} signatures. {existing.Count} of {required} collected{names}.";
    }

    /// The policy's verdict on one candidate signature.
    public static RuleVerdict JudgeSignature(ProjectPolicy? policy, PolicyRequirement rule, string path,
        IReadOnlyList<ApprovalRecord> existing, SignerIdentity candidate, SignerIdentity? lastTouchedBy,
        Func<string?, string?, string?> resolveUserId, bool underWaiver,
        string? authorRefusal = null)
    {
        // Under a waiver this is 1, so progress text is empty and the role rule is checked at
        // once.
        var required = RequiredSigners(rule, underWaiver);
        var progress = Progress(existing, required);

        // Checks run in a fixed order and stop at the first refusal: repeat signer, then author,
        // then role.
        if (existing.Any(a => SamePerson(a.KeyId, a.Name, candidate.KeyId, candidate.DisplayName)))
            return new RuleVerdict(false, ("You already signed this. " + progress + " A different person must add the next signature.").Trim(), required, existing.Count);

        // The author check is skipped when the last editor is unknown; authorRefusal, when given,
        // replaces the default message.
        if (rule.AuthorExclusion && !underWaiver && lastTouchedBy != null &&
            SamePerson(lastTouchedBy.KeyId, lastTouchedBy.DisplayName, candidate.KeyId, candidate.DisplayName))
            return new RuleVerdict(false, authorRefusal
                    ?? "You last edited this document — a different reviewer must sign. The policy excludes the author from approving; a waiver can lift that for one document.",
                required, existing.Count);

        // The role rule applies only to a signature that would reach the count. With 3 required
        // and 1 collected, it is not checked (2 < 3); with 2 collected, it is (3 >= 3). It passes
        // if the candidate or any earlier signer holds the role.
        if (!string.IsNullOrEmpty(rule.RoleDiversity) && policy != null && existing.Count + 1 >= required &&
            !(HoldsRole(policy, rule.RoleDiversity!, path, candidate.UserId, candidate.DisplayName)
              || existing.Any(a => HoldsRole(policy, rule.RoleDiversity!, path, resolveUserId(a.KeyId, a.Name), a.Name))))
            return new RuleVerdict(false, $"Every set of signers must include someone holding '{rule.RoleDiversity}' here — this would be signature {existing.Count + 1} of {required} without one.",
                required, existing.Count);

        return new RuleVerdict(true, progress.Length == 0 ? string.Empty : progress + " Add your signature.", required, existing.Count);
    }

    /// <summary>
    /// A known user id matches grants case-insensitively; without one, the display name must match
    /// exactly. The grant's scope must cover the path after its excludes.
    /// </summary>
    public static bool HoldsRole(ProjectPolicy policy, string role, string path, string? userId, string? displayName)
        => policy.Grants.Any(g =>
            (userId != null ? string.Equals(g.UserId, userId, StringComparison.OrdinalIgnoreCase) : string.Equals(g.DisplayName, displayName, StringComparison.Ordinal))
            && ProjectPolicy.ScopeCovers(g.Scope, g.Excludes, path)
            && g.Roles.Contains(role, StringComparer.Ordinal));

    /// Why a record's recorded approval fails its policy. Empty when it complies.
    public static IReadOnlyList<string> Audit(ProjectPolicy? policy, PolicyRequirement rule, string path,
        DocumentLifecycleRecord record, Func<string?, string?, string?> resolveUserId)
    {
        // The receipt's actor serves as both user id and display name of the author.
        SignerIdentity? author = record.Receipt is { } r ? new SignerIdentity(r.Actor, r.Actor, r.KeyId) : null;
        return AuditSigners(policy, rule, path, record.Approvals, record.State == EDocumentState.Approved, author, resolveUserId);
    }

    /// The same audit for any signature set, with an optional author.
    public static IReadOnlyList<string> AuditSigners(ProjectPolicy? policy, PolicyRequirement rule, string path,
        IReadOnlyList<ApprovalRecord> approvals, bool complete, SignerIdentity? author,
        Func<string?, string?, string?> resolveUserId, string what = "its approval",
        string authorRole = "last saved the document")
    {
        var problems = new List<string>();
        // A record with no signatures gets no findings unless it is marked approved.
        if (approvals.Count == 0 && !complete) return problems;
        // A rule minimum of zero or less still demands one signature.
        var minimum = Math.Max(1, rule.MinimumSigners);
        // One waived signature lifts the count and author checks for the whole set; the repeat and
        // role checks still apply.
        var underWaiver = approvals.Any(a => a.WaiverId != null);

        var seen = new List<ApprovalRecord>();
        foreach (var a in approvals)
        {
            // Each repeat gets its own finding. Only distinct people enter seen, so two signatures
            // by one person against a minimum of 2 also fail the count.
            if (seen.Any(s => SamePerson(s.KeyId, s.Name, a.KeyId, a.Name)))
                problems.Add($"{a.Name} signed twice; each signature must come from a different person");
            else
                seen.Add(a);
        }
        if (complete && !underWaiver && seen.Count < minimum)
            problems.Add($"approved with {seen.Count} signature(s) where the policy requires {minimum}");

        if (rule.AuthorExclusion && !underWaiver && author != null && approvals.Any(a => SamePerson(a.KeyId, a.Name, author.KeyId, author.DisplayName)))
            problems.Add($"{author.DisplayName} {authorRole} and also signed {what}; the policy excludes the author");

        // As in JudgeSignature, the role rule is judged only when there is a policy to hold roles.
        if (!string.IsNullOrEmpty(rule.RoleDiversity) && complete && policy != null && !approvals.Any(a => HoldsRole(policy, rule.RoleDiversity!, path, resolveUserId(a.KeyId, a.Name), a.Name)))
            problems.Add($"none of the signers holds '{rule.RoleDiversity}' here, which the policy requires of at least one");

        return problems;
    }
}
