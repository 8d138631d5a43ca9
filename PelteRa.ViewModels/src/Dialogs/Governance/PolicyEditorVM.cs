using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using System.Windows.Input;
using PropertyChanged;
using PelteRa.Assessment.Core.Governance;
using PelteRa.Assessment.Core.Versioning;
using PelteRa.Services.Governance;
using PelteRa.Services.Identity;
using Utilities.DotNet.WPF.Commands;

namespace PelteRa.ViewModels.Dialogs.Governance;

/// <summary>The governance editor: roles (their capabilities), grants (who holds what, scoped), and
/// the per-capability requirements, plus the project's enrolled signing keys.</summary>
/// <remarks>
/// <para>Three fact collections — <see cref="Roles"/>, <see cref="Grants"/>, <see cref="Requirements"/> —
/// are the source of the saved policy; <see cref="Summary"/> is rebuilt from the grants whenever they
/// change.</para>
/// <para>Scope is a path string ("" = whole project); copying assignments from one scope to another
/// only works between two paths that normalise and differ.</para>
/// <para>The "Edit the policy" capability decides whether the viewer may save; an unreadable policy
/// file may only be replaced by the project's trust root.</para>
/// </remarks>
[AddINotifyPropertyChangedInterface]
public sealed class PolicyEditorVM : INotifyPropertyChanged
{
    private readonly string m_repoRoot;
    private readonly ICurrentUser m_user;
    private readonly ProjectPolicyService m_service;
    private readonly ProjectTrustService m_trust;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Roles and their capability lists.</summary>
    public System.Collections.ObjectModel.ObservableCollection<RoleVM> Roles { get; } = [];

    /// <summary>Grants: the (possibly scoped) holdings. Every edit rebuilds <see cref="Summary"/>.</summary>
    public System.Collections.ObjectModel.ObservableCollection<GrantVM> Grants { get; } = [];

    /// <summary>The grants grid's filtered, case-insensitive view — re-shows every grant when the
    /// filter text clears. The backing collection stays the sole source; the save path reads it
    /// directly, never this view.</summary>
    public ICollectionView GrantsView { get; }

    public string? FilterText { get; set; } = string.Empty;

    /// <summary>
    /// PropertyChanged.Fody calls this on each change. Refresh re-runs Matches for every grant.
    /// </summary>
    private void OnFilterTextChanged() => GrantsView.Refresh();

    /// <summary>Copy-scope's "copy who?" path. Assignments at this path and anything under it are
    /// candidates; whatever is already on the destination is skipped.</summary>
    public string? CopyScopeFrom { get; set; } = string.Empty;

    private void OnCopyScopeFromChanged()
    {
        // CanCopyScope is computed rather than notified, so the copy command has to be told to
        // re-query it.
        if (CopyScopeCommand is IDelegateCommand d) d.RaiseCanExecuteChanged();
    }

    /// <summary>Copy-scope's "to where?" path: the scope the candidates are repointed at.</summary>
    public string? CopyScopeTo { get; set; } = string.Empty;

    private void OnCopyScopeToChanged()
    {
        if (CopyScopeCommand is IDelegateCommand d) d.RaiseCanExecuteChanged();
    }

    /// <summary>Enabled only when both paths normalise and differ, so a self-copy can't slip
    /// through.</summary>
    public bool CanCopyScope
    {
        get
        {
            var from = ProjectPolicy.NormalizeScope(CopyScopeFrom);
            var to = ProjectPolicy.NormalizeScope(CopyScopeTo);
            // NormalizeScope returns null for a path it rejects, which disables the command. The
            // comparison ignores case, so "Site/A" and "site/a" count as the same scope and cannot
            // be copied onto each other.
            return from is not null && to is not null
                && !from.Equals(to, System.StringComparison.OrdinalIgnoreCase);
        }
    }

    public ICommand CopyScopeCommand { get; }

    private static bool Matches(GrantVM g, string? filter)
    {
        // An empty or whitespace filter shows every grant.
        if (string.IsNullOrWhiteSpace(filter)) return true;
        var f = filter.Trim();
        // A grant matches if the trimmed text appears in any of these fields, ignoring case under
        // the current culture.
        return new[] { g.UserId, g.DisplayName, g.RolesText, g.CapabilitiesText, g.Scope, g.ExcludesText }
            .Any(s => s.Contains(f, System.StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>The derived "who holds what, and where" view — rebuilt from <see cref="Grants"/> on
    /// every change (<see cref="RefreshSummary"/>).</summary>
    public System.Collections.ObjectModel.ObservableCollection<GrantsSummaryRow> Summary { get; } = [];

    /// <summary>One row per capability, carrying the policy's requirement for it.</summary>
    public System.Collections.ObjectModel.ObservableCollection<RequirementVM> Requirements { get; } = [];

    private void RefreshSummary()
    {
        Summary.Clear();
        // The summary is built from ToPolicy, not from the rows directly. Grants without a user
        // and roles without a name never appear in it.
        try
        {
            foreach (var row in PolicyScopes.Summary(ToPolicy())) Summary.Add(row);
        }
        catch (System.ArgumentException ex)
        {
            Status = $"Summary not updated: {ex.Message}";
            StatusIsError = true;
        }
    }

    /// <summary>Copies <see cref="CopyScopeFrom"/>'s assignments to <see cref="CopyScopeTo"/>.
    /// Nothing is saved until the viewer saves the policy and signs it, like every other edit here.</summary>
    private void OnCopyScope()
    {
        // The snapshot from ToPolicy already contains the destination's grants, which is how
        // CopyAssignments can skip those already there. Each returned grant added to Grants raises
        // CollectionChanged, so Summary is rebuilt once per added row.
        ProjectPolicy policy;
        try { policy = ToPolicy(); }
        catch (System.ArgumentException ex)
        {
            Status = $"Nothing copied: {ex.Message}";
            StatusIsError = true;
            return;
        }
        var copied = PolicyScopes.CopyAssignments(policy, CopyScopeFrom, CopyScopeTo);
        foreach (var g in copied) Grants.Add(new GrantVM(g));
        Status = copied.Count == 0
            ? $"Nothing to copy: no grant is scoped at or under '{ProjectPolicy.NormalizeScope(CopyScopeFrom)}', "
              + $"or '{ProjectPolicy.NormalizeScope(CopyScopeTo)}' already has them all."
            : $"Added {copied.Count} grant(s) under '{ProjectPolicy.NormalizeScope(CopyScopeTo)}', "
              + $"copied from '{ProjectPolicy.NormalizeScope(CopyScopeFrom)}'. Nothing is in force until you "
              + "save and sign.";
        StatusIsError = false;
    }

    /// <summary>Git commit signing: "off" = commits unchecked (the default), "governed" = required for
    /// commits touching governed paths, "all" = required for every commit.</summary>
    public string RequireSignedCommits { get; set; } = "off";

    /// <summary>A description per value for the commit-signing picker, so the label and the value
    /// share one source.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> SignedCommitOptions { get; } =
    [
        new("off", "Not required"),
        new("governed", "Required for commits touching governed paths"),
        new("all", "Required for every commit"),
    ];

    /// <summary>The enrolled signing keys of the project.</summary>
    public System.Collections.ObjectModel.ObservableCollection<KeyRowVM> Keys { get; } = [];

    /// <summary>Signing tiers the pickers offer.</summary>
    public IReadOnlyList<TierOptionVM> TierOptions { get; }

    /// <summary>An override may inherit the policy's tier rather than pin one.</summary>
    public IReadOnlyList<TierOptionVM> OverrideOptions { get; }

    public string Status { get; private set; } = string.Empty;

    public bool StatusIsError { get; private set; }

    public PolicyEditorVM(
        string? repoRoot,
        ICurrentUser? user = null,
        ProjectPolicyService? service = null,
        ProjectTrustService? trust = null)
    {
        m_repoRoot = repoRoot;
        m_user = user ?? CurrentUser.Load();
        m_service = service ?? new ProjectPolicyService();
        m_trust = trust ?? new ProjectTrustService();

        RevokeKeyCommand = new DelegateCommand(OnRevokeKey, () => CanRevokeSelectedKey);
        VetKeyCommand = new DelegateCommand(OnVetKey, () => CanVetSelectedKey);
        TransferRootCommand = new DelegateCommand(OnTransferRoot, () => CanTransferRoot);

        TierOptions = [.. SigningTiers.All.Select(t => new TierOptionVM((int)t, SigningTiers.Label(t)))];
        // -1 is the "inherit the policy tier" choice and sits ahead of the real tiers.
        OverrideOptions = [new TierOptionVM(-1, "(policy default)"), .. TierOptions];

        AddRoleCommand = new DelegateCommand(OnAddRole);
        RemoveRoleCommand = new DelegateCommand(OnRemoveRole, () => SelectedRole is not null);
        AddGrantCommand = new DelegateCommand(OnAddGrant);
        AddMeAsOwnerCommand = new DelegateCommand(OnAddMeAsOwner);
        RemoveGrantCommand = new DelegateCommand(OnRemoveGrant, () => SelectedGrant is not null);
        CopyScopeCommand = new DelegateCommand(OnCopyScope, () => CanCopyScope);
        // This is the shared default view for Grants, so any other binding to Grants sees the same
        // filter.
        GrantsView = System.Windows.Data.CollectionViewSource.GetDefaultView(Grants);
        GrantsView.Filter = o => o is GrantVM g && Matches(g, FilterText);
        // Rebuild the derived Summary whenever grants are added or removed, and whenever a new
        // grant's own fields change.
        Grants.CollectionChanged += (_, e) =>
        {
            // Clear raises a Reset with no NewItems, so it only rebuilds Summary. Handlers already
            // attached to removed rows are never detached.
            if (e.NewItems is not null)
                foreach (GrantVM g in e.NewItems) g.PropertyChanged += (_, _) => RefreshSummary();
            RefreshSummary();
        };
        ResetRolesCommand = new DelegateCommand(OnResetRoles);
        SaveCommand = new DelegateCommand(OnSave);

        Load();
    }

    public bool IsNew { get; private set; }

    public bool CanSave { get; private set; }

    public string Heading { get; private set; } = string.Empty;

    public string SignerSummary => $"Saved policies are signed as {m_user.DisplayName} — "
                                   + $"{SigningTiers.Label(m_user.Tier)}.";

    public RoleVM? SelectedRole { get; set; }

    public GrantVM? SelectedGrant { get; set; }

    /// <summary>The maximum delegation period in days; zero means no limit and is saved as
    /// absent.</summary>
    public int MaxDelegationDays { get; set; }

    public bool ClmsLinkVets { get; set; }

    /// <summary>Builds the policy from the editor's current rows: roles without a name, requirements
    /// left at their default and grants without a user are left out.</summary>
    public ProjectPolicy ToPolicy()
    {
        // The names are trimmed and compared ordinally. Two rows such as "Owner" and " Owner"
        // collide, and ToDictionary then throws ArgumentException. "Owner" and "owner" stay
        // separate roles.
        var roles = Roles.Where(r => !string.IsNullOrWhiteSpace(r.Name))
            .ToDictionary(r => r.Name.Trim(), r => r.ToCapabilities(), System.StringComparer.Ordinal);
        // Requirements still at their default are omitted, so the saved file carries only real
        // deviations from the catalogue's default.
        var requirements = Requirements.Where(r => !r.ToRequirement().IsDefault)
            .ToDictionary(r => r.Id, r => r.ToRequirement(), System.StringComparer.Ordinal);
        // A grant row with an empty user id is dropped here, so a half-filled new row is neither
        // saved nor summarised.
        var grants = Grants.Select(g => g.ToGrant()).Where(g => g.UserId.Length > 0).ToList();
        // "off" is stored as absent. Load reads it back through SignedCommitsRequirement.
        var signedCommits = RequireSignedCommits == "off" ? null : RequireSignedCommits;
        // The signature is left null here; the service's Save returns the signed policy.
        return new ProjectPolicy(
            1,
            roles,
            requirements,
            grants,
            Signature: null,
            RequireSignedCommits: signedCommits,
            MaxDelegationDays: MaxDelegationDays <= 0 ? null : MaxDelegationDays,
            ClmsLinkVets: ClmsLinkVets ? true : null);
    }

    private void Load()
    {
        var loaded = m_service.Load(m_repoRoot);
        // When the file is missing or unreadable, the editor starts from the defaults. For an
        // unreadable file, the next branch decides whether those defaults may overwrite it.
        var policy = loaded.Policy ?? ProjectPolicy.Defaults();
        // IsNew depends only on whether the file exists, not on whether it could be read.
        IsNew = !loaded.FileExists;

        Roles.Clear();
        // Roles are sorted ordinally so the list has the same order on every load, whatever order
        // the file held.
        foreach (var role in policy.Roles.OrderBy(r => r.Key, System.StringComparer.Ordinal)) Roles.Add(new RoleVM(role.Key, role.Value));
        SelectedRole = Roles.FirstOrDefault();

        Grants.Clear();
        foreach (var g in policy.Grants) Grants.Add(new GrantVM(g));
        // One row per catalogue capability, in order, with the policy's requirement for it.
        Requirements.Clear();
        foreach (var capability in Capabilities.All) Requirements.Add(new RequirementVM(capability, policy.RequirementOf(capability.Id)));

        RequireSignedCommits = policy.SignedCommitsRequirement;
        MaxDelegationDays = policy.MaxDelegationDays ?? 0;
        ClmsLinkVets = policy.ClmsLinkVetsOrDefault;

        LoadKeys();

        if (IsNew)
        {
            // No file at all: you may create one, which also starts enforcement.
            CanSave = true;
            Heading = "This project has no policy yet: everyone can do everything, as before. "
                      + "Saving one starts enforcement, signed by you. Add yourself as Owner first so you keep the right to edit it.";
        }
        else if (!loaded.Readable)
        {
            // A file PelteRa cannot read: changing it would destroy something unreadable; only
            // the project's trust root may replace it wholesale.
            CanSave = m_user.KeyId is not null && m_trust.Load(m_repoRoot).IsRoot(m_user.KeyId);
            Heading = "The policy file cannot be read. "
                      + (CanSave ? "As the project's trust root you may replace it." : "Only the project's trust root can replace it.");
        }
        else
        {
            // Edit rights come from the policy as loaded from disk, not from any unsaved edits in
            // this dialog.
            CanSave = PelteRa.Assessment.Core.Governance.PolicyEvaluator.Holds(policy, m_user.UserId, "policy.edit");
            var verdict = loaded.SignatureOk ? "signature verified" : $"signature NOT verified — {loaded.SignatureReason}";
            var holders = CanSave
                ? "You hold 'Edit the policy'."
                : $"You do not hold 'Edit the policy'; the editor is read-only for you. Held by "
                  + $"{string.Join(", ", PelteRa.Assessment.Core.Governance.PolicyEvaluator.HoldersOf(policy, "policy.edit", null))}.";
            // A policy whose signature fails to verify is still shown and applied. Only the
            // heading reports it.
            Heading = $"{holders} Last saved by {policy.Signature?.SignerName ?? "unknown"} ({verdict})."
                      + (loaded.SignatureOk ? string.Empty : " The policy is applied as found; Verify all seals reports this.");
        }
    }

    /// <summary>Re-reads the enrolled keys, keeping the selected key selected where it still
    /// exists.</summary>
    private void LoadKeys()
    {
        // The id is captured before Clear, because clearing the rows can reset the bound
        // selection.
        var selected = SelectedKey?.KeyId;
        var store = m_trust.Load(m_repoRoot);
        Keys.Clear();
        foreach (var enrollment in store.Keys
                     .OrderBy(k => k.DisplayName, System.StringComparer.CurrentCultureIgnoreCase)
                     .ThenBy(k => k.EnrolledUtc))
            Keys.Add(new KeyRowVM(enrollment, store));
        // If the previously selected key is gone, selection falls back to the first row. With no
        // keys it becomes null.
        SelectedKey = Keys.FirstOrDefault(k => k.KeyId == selected) ?? Keys.FirstOrDefault();

        var isRoot = m_user.KeyId is not null && store.IsRoot(m_user.KeyId);
        KeysHeading = Keys.Count == 0
            ? "No keys are enrolled in this project yet. A key is enrolled the first time its holder signs something here."
            : $"{Keys.Count} key(s) enrolled"
              + (store.Root == null ? ", no trust root." : $", trust root: {store.Root.DisplayName}.")
              + (isRoot
                  ? " As the trust root you can revoke any key, vouch for a person's key (vetting), and hand the trust root on."
                  : " You can revoke your own key.");
        // Each store finding is appended to the heading so it stays visible next to the key list.
        foreach (var finding in store.Findings) KeysHeading = KeysHeading + " " + finding;

        // The store may have changed, so whether the buttons are enabled has to be re-queried. The
        // pattern match tolerates commands that do not support raising.
        if (RevokeKeyCommand is IDelegateCommand dr) dr.RaiseCanExecuteChanged();
        if (VetKeyCommand is IDelegateCommand dv) dv.RaiseCanExecuteChanged();
        if (TransferRootCommand is IDelegateCommand dt) dt.RaiseCanExecuteChanged();
    }

    public KeyRowVM? SelectedKey { get; set; }

    private void OnSelectedKeyChanged()
    {
        if (RevokeKeyCommand is IDelegateCommand dr) dr.RaiseCanExecuteChanged();
        if (VetKeyCommand is IDelegateCommand dv) dv.RaiseCanExecuteChanged();
        if (TransferRootCommand is IDelegateCommand dt) dt.RaiseCanExecuteChanged();
    }

    public string? KeyReason { get; set; } = string.Empty;

    public string KeysHeading { get; private set; } = string.Empty;

    /// <summary>Revoking is yours for your own key; the trust root may revoke any key.</summary>
    public bool CanRevokeSelectedKey =>
        SelectedKey is { IsRevoked: false } && m_user.KeyId is not null
        && (m_user.KeyId == SelectedKey.KeyId || m_trust.Load(m_repoRoot).IsRoot(m_user.KeyId));

    public ICommand RevokeKeyCommand { get; }

    /// <summary>Attest: the trust root vouches for an unattested key as the person it claims to be,
    /// provided the trust root also holds the vetting capability.</summary>
    public bool CanVetSelectedKey =>
        SelectedKey is { IsRevoked: false, IsRoot: false } && m_user.KeyId is not null
        && m_trust.Load(m_repoRoot).IsRoot(m_user.KeyId)
        && PolicyEvaluator.Holds(m_service.Load(m_repoRoot).Policy, m_user.UserId, "policy.vet")
        && SigningTiers.ParseVetting(SelectedKey.Enrollment.Vetting) == EVetting.SelfEnrolled;

    /// <summary>Attest and Transfer act on the selected key; both are trust-root-only ceremonies the
    /// store re-checks before it writes — the binding only decides whether the button is offered.</summary>
    public ICommand VetKeyCommand { get; }

    /// <summary>Hand the trust root to another enrolled key (the outgoing root signs it).</summary>
    public bool CanTransferRoot =>
        SelectedKey is { IsRevoked: false, IsRoot: false } && m_user.KeyId is not null
        && m_trust.Load(m_repoRoot).IsRoot(m_user.KeyId);

    public ICommand TransferRootCommand { get; }
    public ICommand AddRoleCommand { get; }
    public ICommand RemoveRoleCommand { get; }
    public ICommand AddGrantCommand { get; }
    public ICommand AddMeAsOwnerCommand { get; }
    public ICommand RemoveGrantCommand { get; }
    public ICommand ResetRolesCommand { get; }
    public ICommand SaveCommand { get; }

    /// <summary>Raised after a successful save.</summary>
    public event System.Action? Saved;

    private void OnRevokeKey()
    {
        if (SelectedKey is null) return;
        try
        {
            m_trust.Revoke(m_repoRoot, SelectedKey.KeyId, KeyReason, m_user);
            Status = $"Key {SelectedKey.KeyId} revoked. Signatures it made before now stand; later ones will not verify.";
            StatusIsError = false;
            // The reason is cleared only after a successful revoke, so a failed attempt keeps what
            // was typed.
            KeyReason = string.Empty;
            LoadKeys();
        }
        catch (SigningCancelledException)
        {
            Status = "Not revoked: the signing key was not unlocked.";
            StatusIsError = true;
        }
        catch (System.Exception ex)
        {
            Status = $"Not revoked: {ex.Message}";
            StatusIsError = true;
        }
    }

    private void OnVetKey()
    {
        if (SelectedKey is null) return;
        try
        {
            var citing = m_trust.Load(m_repoRoot).ActiveClmsLink(SelectedKey.Enrollment)?.Describe();
            m_trust.Attest(m_repoRoot, SelectedKey.KeyId, "site-manager-vetted", m_user, citing);
            Status = $"Attested: key {SelectedKey.KeyId} is vouched for as {SelectedKey.Person}"
                     + (citing is not null ? $", citing {citing}" : string.Empty)
                     + ". Signatures it makes from now on record site-manager-vetted.";
            StatusIsError = false;
            KeyReason = string.Empty;
            LoadKeys();
        }
        catch (SigningCancelledException)
        {
            Status = "Not attested: the signing key was not unlocked.";
            StatusIsError = true;
        }
        catch (System.Exception ex)
        {
            Status = $"Not attested: {ex.Message}";
            StatusIsError = true;
        }
    }

    private void OnTransferRoot()
    {
        if (SelectedKey is null) return;
        try
        {
            // Only these four exception types are caught. Any other exception leaves the method
            // before LoadKeys.
            var root = m_trust.TransferRoot(m_repoRoot, m_user, SelectedKey.KeyId, KeyReason);
            Status = $"{root.DisplayName} now holds the trust root, signed by you as the outgoing root. Everything you signed as root stands.";
            StatusIsError = false;
        }
        catch (SigningCancelledException)
        {
            Status = "Not transferred: the signing key was not unlocked.";
            StatusIsError = true;
        }
        catch (System.Exception ex) when (ex is System.InvalidOperationException or System.IO.IOException or System.UnauthorizedAccessException)
        {
            Status = ex.Message;
            StatusIsError = true;
        }
        // The keys are reloaded even after a caught failure, so the list matches the store
        // whatever state it ended in.
        LoadKeys();
    }

    private void OnAddRole()
    {
        var name = "New role";
        // Numbering starts at 2, giving "New role", "New role 2", "New role 3", and so on. The
        // comparison is case-sensitive.
        for (var n = 2; Roles.Any(r => r.Name == name); n++) name = $"New role {n}";
        var role = new RoleVM(name, []);
        Roles.Add(role);
        SelectedRole = role;
    }

    private void OnRemoveRole()
    {
        if (SelectedRole is null) return;
        Roles.Remove(SelectedRole);
        // Grant rows only carry the free-text Roles field, so a deleted name needs no cleanup there.
        SelectedRole = Roles.FirstOrDefault();
    }

    /// <summary>Repopulates the role catalogue with the built-in default roles without saving.</summary>
    private void OnResetRoles()
    {
        Roles.Clear();
        // Unlike a load, this keeps grants and requirements untouched and replaces only the roles.
        foreach (var role in ProjectPolicy.DefaultRoles.OrderBy(r => r.Key, System.StringComparer.Ordinal)) Roles.Add(new RoleVM(role.Key, role.Value));
        SelectedRole = Roles.FirstOrDefault();
    }

    private void OnAddGrant()
    {
        var grant = new GrantVM();
        Grants.Add(grant);
        SelectedGrant = grant;
    }

    private void OnAddMeAsOwner()
    {
        // Only the user's unscoped grant counts; a scoped grant for the same user is left alone.
        // User ids are matched ignoring case.
        var owner = Grants.FirstOrDefault(g => string.Equals(g.UserId, m_user.UserId, System.StringComparison.OrdinalIgnoreCase)
                                                && g.Scope.Length == 0);
        if (owner is null)
        {
            owner = new GrantVM { UserId = m_user.UserId, DisplayName = m_user.DisplayName };
            Grants.Add(owner);
        }

        var roles = owner.RolesText.Split(',', System.StringSplitOptions.RemoveEmptyEntries)
                        .Select(r => r.Trim()).ToList();
        // The check is case-sensitive, so an existing "owner" entry still gets "Owner" appended.
        // Existing roles keep their order.
        if (!roles.Contains("Owner")) owner.RolesText = string.Join(", ", roles.Append("Owner"));
        SelectedGrant = owner;
    }

    private void OnRemoveGrant()
    {
        if (SelectedGrant is null) return;
        Grants.Remove(SelectedGrant);
        SelectedGrant = Grants.FirstOrDefault();
    }

    private void OnSave()
    {
        try
        {
            // Signature is dereferenced below on the assumption that Save always returns a signed
            // policy.
            var policy = m_service.Save(m_repoRoot, ToPolicy(), m_user);
            IsNew = false;
            Status = $"Policy saved and signed ({SigningTiers.Assurance(policy.Signature!.Method, policy.Signature.Vetting)}). "
                     + $"{policy.Grants.Count} grant(s), {policy.Roles.Count} role(s).";
            StatusIsError = false;
            // Re-load so the editor shows exactly what is on disk, then let the host refresh what
            // depends on the policy.
            Load();
            Saved?.Invoke();
        }
        catch (SigningCancelledException)
        {
            Status = "Not saved: the signing key was not unlocked.";
            StatusIsError = true;
        }
        catch (System.Exception ex)
        {
            Status = $"Not saved: {ex.Message}";
            StatusIsError = true;
        }
    }
}
