using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using PelteRa.Assessment.Core.Governance;
using PelteRa.Assessment.Core.Versioning;

namespace PelteRa.ViewModels.Dialogs.Governance;

/// <summary>
/// One administrator grant in editable form. The lists (roles, capabilities,
/// excludes) are held as comma-separated text and projected back into a
/// <see cref="PolicyGrant"/> by <see cref="ToGrant"/>.
/// </summary>
public sealed class GrantVM : INotifyPropertyChanged
{
    private string userId = string.Empty;

    private string displayName = string.Empty;

    private string rolesText = string.Empty;

    private string capabilitiesText = string.Empty;

    private string scope = string.Empty;

    private string excludesText = string.Empty;

    private string validUntilText = string.Empty;

    private int minimumTierOverride = -1;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Creates an empty grant to fill in.
    /// </summary>
    public GrantVM()
    {
    }

    /// <summary>
    /// Copies an existing grant into editable form.
    /// </summary>
    /// <param name="grant">The grant to copy from.</param>
    public GrantVM(PolicyGrant grant)
    {
        UserId = grant.UserId;
        DisplayName = grant.DisplayName;
        RolesText = string.Join(", ", grant.Roles);
        CapabilitiesText = string.Join(", ", grant.Capabilities);
        Scope = grant.Scope ?? string.Empty;
        // Excludes may be null on the grant, while roles and capabilities are joined directly.
        ExcludesText = grant.Excludes is null ? string.Empty : string.Join(", ", grant.Excludes);
        // A missing override maps to -1, the sentinel that ToGrant turns back into null and that
        // the "no override" TierOption uses.
        MinimumTierOverride = grant.MinimumTierOverride ?? -1;
        // Converts to UTC before formatting so the day shown matches the midnight-UTC value that
        // ValidUntil parses back, rather than a local-time date.
        ValidUntilText = grant.ValidUntil?.ToUniversalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty;
    }

    /// <summary>
    /// User identifier this grant belongs to.
    /// </summary>
    public string UserId
    {
        get => userId;
        set
        {
            // Ordinal comparison means a change in case alone still counts as an edit and raises
            // notification.
            if (string.Equals(userId, value, System.StringComparison.Ordinal)) return;
            userId = value;
            OnPropertyChanged(nameof(UserId));
        }
    }

    /// <summary>Display name of the user; <see cref="ToGrant"/> falls back
    /// to <see cref="UserId"/> when it is blank.</summary>
    public string DisplayName
    {
        get => displayName;
        set
        {
            if (string.Equals(displayName, value, System.StringComparison.Ordinal)) return;
            displayName = value;
            OnPropertyChanged(nameof(DisplayName));
        }
    }

    /// <summary>Comma-separated role list.</summary>
    public string RolesText
    {
        get => rolesText;
        set
        {
            if (string.Equals(rolesText, value, System.StringComparison.Ordinal)) return;
            rolesText = value;
            OnPropertyChanged(nameof(RolesText));
        }
    }

    /// <summary>Comma-separated capability list.</summary>
    public string CapabilitiesText
    {
        get => capabilitiesText;
        set
        {
            if (string.Equals(capabilitiesText, value, System.StringComparison.Ordinal)) return;
            capabilitiesText = value;
            OnPropertyChanged(nameof(CapabilitiesText));
        }
    }

    /// <summary>
    /// Branch/module scope; normalized through
    /// <c>ProjectPolicy.NormalizeScope</c> before projecting.
    /// </summary>
    public string Scope
    {
        get => scope;
        set
        {
            if (string.Equals(scope, value, System.StringComparison.Ordinal)) return;
            scope = value;
            OnPropertyChanged(nameof(Scope));
        }
    }

    /// <summary>Comma-separated exclude list; normalized through
    /// <c>ProjectPolicy.NormalizeExcludes</c> before projecting.</summary>
    public string ExcludesText
    {
        get => excludesText;
        set
        {
            if (string.Equals(excludesText, value, System.StringComparison.Ordinal)) return;
            excludesText = value;
            OnPropertyChanged(nameof(ExcludesText));
        }
    }

    /// <summary>
    /// The yyyy-MM-dd text the date editor shows/edits. Setting it also
    /// raises change notification for <see cref="ValidUntil"/>.
    /// </summary>
    public string ValidUntilText
    {
        get => validUntilText;
        set
        {
            if (string.Equals(validUntilText, value, System.StringComparison.Ordinal)) return;
            validUntilText = value;
            // ValidUntil has no setter or field of its own and is computed from the text, so it
            // only refreshes in bindings because of this notification.
            OnPropertyChanged(nameof(ValidUntil));
            OnPropertyChanged(nameof(ValidUntilText));
        }
    }

    public DateTimeOffset? ValidUntil
    {
        // Parses only an exact yyyy-MM-dd string after trimming and treats it as midnight UTC;
        // anything else, including an empty string, gives null, so a half-typed date means no
        // expiry in ToGrant. For example, "2025-03-01 " parses, while "2025-3-1" does not.
        get => DateTimeOffset.TryParseExact(ValidUntilText.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var when)
            ? when
            : (DateTimeOffset?)null;
    }

    /// <summary>
    /// Per-user tier override, or -1 for no override.
    /// </summary>
    public int MinimumTierOverride
    {
        get => minimumTierOverride;
        set
        {
            if (minimumTierOverride == value) return;
            minimumTierOverride = value;
            OnPropertyChanged(nameof(MinimumTierOverride));
        }
    }

    /// <summary>
    /// Projects this edit back into a fully-specified grant.
    /// </summary>
    /// <returns>The projected grant.</returns>
    public PolicyGrant ToGrant()
    {
        var id = UserId.Trim();
        // A blank display name falls back to the trimmed user id, so the grant always carries a
        // name whenever the id is non-blank.
        var name = string.IsNullOrWhiteSpace(DisplayName) ? UserId.Trim() : DisplayName.Trim();
        var roles = Split(RolesText);
        var capabilities = Split(CapabilitiesText);
        // The normalized scope and excludes, not the raw text, go into the grant, so a round trip
        // may not reproduce what was typed.
        var scope = ProjectPolicy.NormalizeScope(Scope);
        // Any negative override value is projected as no override, not just -1.
        return new PolicyGrant(
            id,
            name,
            roles,
            capabilities,
            scope,
            MinimumTierOverride >= 0 ? MinimumTierOverride : null,
            ProjectPolicy.NormalizeExcludes(Split(ExcludesText)),
            null,
            ValidUntil);
    }

    /// <summary>
    /// Both commas and semicolons separate items. Blank and whitespace-only entries are dropped, so
    /// "a, ;b," gives [a, b] and an empty text gives an empty list, never null. Duplicates are
    /// kept.
    /// </summary>
    private static IReadOnlyList<string> Split(string text) =>
        text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(static s => s.Trim())
            .Where(static s => s.Length > 0)
            .ToList();

    private void OnPropertyChanged(string propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

/// <summary>
/// One selectable entry for the per-user tier override; Value -1 is the
/// "no override" option.
/// </summary>
public sealed record TierOptionVM(int Value, string Label);

/// <summary>
/// One row of the project keys table: a KeyEnrollment's identity plus
/// pre-formatted display strings (signing tier label, UTC dates, vetting,
/// CLMS and trust-root/valid/revoked status) projected at construction.
/// </summary>
public sealed class KeyRowVM
{
    public KeyRowVM(KeyEnrollment enrollment, TrustStore store)
    {
        Enrollment = enrollment;
        KeyId = enrollment.KeyId;
        // The email is added in angle brackets only when it is non-empty.
        Person = enrollment.DisplayName + (enrollment.Email.Length > 0 ? " <" + enrollment.Email + ">" : string.Empty);
        UserId = enrollment.UserId;
        var tier = SigningTiers.TierOf(enrollment.Method);
        // When the method maps to no known tier, the raw method string is shown instead of a
        // label.
        Tier = (tier is { } t ? SigningTiers.Label(t) : enrollment.Method) + (SigningTiers.IsSession(enrollment.Method) ? ", session key" : string.Empty);
        Device = enrollment.DeviceLabel ?? string.Empty;
        Enrolled = enrollment.EnrolledUtc.ToUniversalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Attestation text is appended only when the store finds the attestation authentic, so an
        // unverified AttestedBy is never shown.
        var vouchAuthentic = enrollment.AttestedBy != null && store.IsAttestationAuthentic(enrollment);
        var activeClmsLink = store.ActiveClmsLink(enrollment);
        // The CLMS-seat note applies only when there is no authentic vouch, the active link has at
        // least one seat and the store's policy lets CLMS links vet.
        Vetting = store.EffectiveVetting(enrollment) + (vouchAuthentic ? " (by " + enrollment.AttestedBy + ")" : string.Empty) + (vouchAuthentic && enrollment.AttestationEvidence != null ? ", citing " + enrollment.AttestationEvidence : string.Empty) + (!vouchAuthentic && activeClmsLink is { Seats.Count: > 0 } && store.ClmsLinkVets ? " (self-reported CLMS seat, counted by policy)" : string.Empty);
        // An authentic active link takes precedence. Otherwise any claimed link is shown with a
        // withdrawn or not-authentic label.
        Clms = activeClmsLink is { } active
            ? active.Describe()
            : enrollment.ClmsLink is { } claimed
                ? (claimed.IsWithdrawn ? "withdrawn: " : "not authentic: ") + claimed.Describe()
                : string.Empty;
        IsRoot = store.IsRoot(enrollment.KeyId);
        // Validity is evaluated once, at construction, against the current UTC time, so a row that
        // stays on screen does not notice a later expiry.
        var validity = store.Validity(enrollment.KeyId, DateTimeOffset.UtcNow);
        IsRevoked = validity == EKeyValidity.Revoked;
        // Revoked takes precedence over expired. The expiry time is appended in UTC whatever the
        // validity.
        Status = (IsRoot ? "trust root, " : string.Empty)
                 + (IsRevoked ? "revoked" : validity == EKeyValidity.Expired ? "expired" : "valid")
                 + (enrollment.ExpiresUtc is { } expiresUtc ? $" until {expiresUtc.ToUniversalTime():yyyy-MM-dd HH:mm} UTC" : string.Empty);
    }

    /// <summary>The source KeyEnrollment.</summary>
    public KeyEnrollment Enrollment { get; }

    public string KeyId { get; }

    public string Person { get; }

    public string UserId { get; }

    /// <summary>
    /// SigningTier short label plus ", session key" when the method is a
    /// session method.
    /// </summary>
    public string Tier { get; }

    public string Device { get; }

    public string Enrolled { get; }

    /// <summary>Authority status + authentic-attestation detail + CLMS fallback note.</summary>
    public string Vetting { get; }

    /// <summary>Authentic ClmsLink.Describe, else unauthentic/withdrawn-labelled claim, else empty.</summary>
    public string Clms { get; }

    public string Status { get; }

    public bool IsRoot { get; }

    public bool IsRevoked { get; }
}
