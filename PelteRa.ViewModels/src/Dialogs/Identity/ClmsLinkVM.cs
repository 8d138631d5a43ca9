using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

using PropertyChanged;

using PelteRa.Assessment.Core.Versioning;
using PelteRa.Services.Governance;
using PelteRa.Services.Identity;
using PelteRa.ViewModels.Services.Governance;

using Utilities.DotNet.Services;
using Utilities.DotNet.WPF.Commands;

namespace PelteRa.ViewModels.Dialogs.Identity;

/// <summary>
/// What the CLMS link dialog shows and does, testable without showing a dialog.
/// <para>
/// The link is made only when asked; a refused or silent CLMS changes nothing about signing. The password is used for one
/// request and not kept.
/// </para>
/// </summary>
public sealed class ClmsLinkVM : INotifyPropertyChanged {
    private readonly Func<string?> m_repoRootProvider;
    private readonly Func<ICurrentUser> m_userLoader;
    private readonly Action<ClmsIdentityLink?> m_remember;
    private readonly ProjectTrustService m_trust;
    private IClmsIdentitySource? m_source;

    /// <summary>
    /// The fixed explanation under "What happens".
    /// </summary>
    public string Explanation { get; } = "Signing in to CLMS here records, on your signing key, that you hold a named CLMS account and which seats " +
        "are assigned to it — evidence of who you are for whoever vets your key, never something a signature depends on. The password is used for this " +
        "one sign-in and not kept; the token CLMS returns is used once to read the seats and not kept either. A licence refreshing on this computer " +
        "proves the computer is entitled, not who sits at it, and is deliberately not consulted.";

    public event PropertyChangedEventHandler? PropertyChanged;

    public ClmsLinkVM(Func<string?>? repoRootProvider = null, IClmsIdentitySource? source = null, ProjectTrustService? trust = null, Func<ICurrentUser>? userLoader = null,
        Action<ClmsIdentityLink?>? remember = null, (string Server, string Username)? lastUsed = null) {
        m_repoRootProvider = repoRootProvider ?? (() => GovernanceGate.RepoRootProvider?.Invoke());
        m_source = source;
        m_trust = trust ?? new ProjectTrustService();
        m_userLoader = userLoader ?? CurrentUser.Load;
        m_remember = remember ?? ClmsIdentityLinker.Remember;

        (string Server, string Username)? last = lastUsed ?? ClmsUserConfig.Find();
        List<string> servers = ClmsUserConfig.KnownServers.ToList();
        // The last server used is put first so it stays offered even when it is no longer among
        // the known servers.
        if (last.HasValue && !servers.Contains(last.Value.Server))
            servers.Insert(0, last.Value.Server);

        Servers = servers;
        // Assumes KnownServers is not empty when nothing was used before; otherwise this index
        // throws.
        Server = last?.Server ?? servers[0];
        Username = last?.Username ?? string.Empty;

        // Both commands depend on IsBusy, and Unlink also on IsLinked, so RaiseCommands must run
        // whenever either changes.
        LinkCommand = new DelegateCommand(() => LinkAsync(), () => !IsBusy);
        UnlinkCommand = new DelegateCommand(Unlink, () => IsLinked && !IsBusy);

        Refresh();
    }

    /// <summary>
    /// The CLMS instances offered, the last one used included.
    /// </summary>
    public IReadOnlyList<string> Servers { get; }

    /// <summary>The CLMS server used for the sign-in.</summary>
    public string Server { get; set; }

    /// <summary>The user's name on that CLMS server.</summary>
    public string Username { get; set; }

    /// <summary>The password, used once; cleared as soon as a sign-in starts.</summary>
    public string EnteredPassword { private get; set; } = string.Empty;

    /// <summary>Why the link is being removed, recorded with the withdrawal.</summary>
    public string Reason { get; set; } = string.Empty;

    /// <summary>True while a sign-in is running; locks the link button so a slow CLMS cannot be doubled.</summary>
    public bool IsBusy { get; private set; }

    /// <summary>
    /// The inverse of <see cref="IsBusy"/>, bindable without converters, raised with it.
    /// </summary>
    public bool IsNotBusy => !IsBusy;

    /// <summary>
    /// Whether an identity link stands — on this key's enrollment locally, or in the open project's record.
    /// </summary>
    public bool IsLinked { get; private set; }

    /// <summary>States whether the user is linked; computed by <see cref="Refresh"/>.</summary>
    public string Heading { get; private set; } = string.Empty;

    /// <summary>States what the open project records.</summary>
    public string ProjectStatus { get; private set; } = string.Empty;

    /// <summary>The outcome of the last action.</summary>
    public string Status { get; private set; } = string.Empty;
    public bool StatusIsError { get; private set; }

    public ICommand LinkCommand { get; }
    public ICommand UnlinkCommand { get; }

    /// <summary>Raised when the link was made or removed.</summary>
    public event Action? LinkChanged;

    public async Task LinkAsync() {
        // Each action reloads the user, so an enrollment made while the dialog is open is picked
        // up.
        ICurrentUser user = m_userLoader();

        if (!user.IsEnrolled) {
            Fail("Enroll a signing key first (Help → Signing identity): the link is signed by your key.");

            return;
        }

        if (string.IsNullOrWhiteSpace(Username)) {
            Fail("Enter your CLMS user name.");

            return;
        }

        // The password is taken and the property emptied before any await, so even a failed or
        // cancelled sign-in leaves no copy on the view model.
        string password = EnteredPassword;
        EnteredPassword = string.Empty;
        IsBusy = true;
        RaiseCommands();

        try {
            // The service is looked up on first use and then kept for later sign-ins.
            IClmsIdentitySource source = m_source ??= ServiceProvider.GetGlobalService<IClmsIdentitySource>();

            ClmsSignIn sign_in;
            try {
                sign_in = await source.SignInAsync(Server, Username, password);
            }
            catch (ClmsUnavailableException ex) {
                Fail(ex.Message + " Nothing changed: your signing identity works exactly as before, with or without CLMS.");

                return;
            }
            catch (ClmsSignInFailedException ex) {
                Fail(ex.Message + " Nothing changed.");

                return;
            }
            catch (OperationCanceledException) {
                Fail("The sign-in was cancelled. Nothing changed.");

                return;
            }

            ClmsIdentityLink link;
            try {
                link = ClmsIdentityLinker.Sign(user, sign_in);
            }
            catch (SigningCancelledException) {
                Fail("Not linked: the signing key was not unlocked. The CLMS sign-in was not kept.");

                return;
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.Security.Cryptography.CryptographicException or PlatformNotSupportedException) {
                Fail("Not linked: " + ex.Message);

                return;
            }

            // The link is stored locally before the project is tried, so a project that cannot
            // record it still leaves the user linked.
            m_remember(link);

            // When a project is open, its trust root records the link too.
            string project_note = string.Empty;

            string? repo_root = m_repoRootProvider();

            if (repo_root is not null) {
                try {
                    // The user is loaded again because signing the link may have changed what the
                    // current enrollment holds.
                    m_trust.LinkClms(repo_root, m_userLoader(), link);
                    project_note = " The open project records it too.";
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.IO.IOException or UnauthorizedAccessException) {
                    project_note = " The open project could not record it: " + ex.Message;
                }
            }

            Succeed("Linked: " + link.Describe() + "." + (sign_in.SeatsNote is not null ? " " + sign_in.SeatsNote : string.Empty) + project_note +
                (link.Seats.Count == 0
                    ? " Without a seat the link is a sign-in on record, nothing more; it never counts as vetting on its own."
                    : " Whether a self-reported seat counts as site-manager-vetted is each project's policy; its trust root can also cite the link when vetting your key."));

            LinkChanged?.Invoke();
        }
        finally {
            // Runs on every early return too, so a failed sign-in always unlocks the button and
            // refreshes the status.
            IsBusy = false;
            Refresh();
        }
    }

    private void Unlink() {
        ICurrentUser user = m_userLoader();
        string? repo_root = m_repoRootProvider();

        try {
            // An open project's record is withdrawn first, then the local link.
            string project_note = string.Empty;

            // Without a key id there is no enrollment to look up, so only the local link is
            // cleared.
            if (repo_root is not null && user.KeyId is not null) {
                KeyEnrollment? enrollment = m_trust.Load(repo_root).Find(user.KeyId);

                // Only a STANDING link is withdrawn in the project.
                if (enrollment?.ClmsLink is { IsWithdrawn: false }) {
                    // The project's record is withdrawn before the local link is cleared, so a
                    // failure there leaves the local link in place and the user can try again.
                    m_trust.UnlinkClms(repo_root, user.KeyId, user, Reason);
                    project_note = " The open project records the withdrawal, signed by you.";
                }
            }

            m_remember(null);

            Succeed("Unlinked." + project_note +
                " Records made while the link stood keep the vetting they were made under; enrollments made from now on carry no link.");

            // The reason is cleared only after a successful unlink; on failure it stays for
            // another attempt.
            Reason = string.Empty;

            LinkChanged?.Invoke();
        }
        catch (SigningCancelledException) {
            Fail("Not unlinked: the signing key was not unlocked.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.IO.IOException or UnauthorizedAccessException) {
            Fail("Could not unlink: " + ex.Message);
        }

        // Runs whether or not the unlink succeeded, so the heading and the button state match what
        // was actually stored.
        Refresh();
    }

    /// <summary>
    /// Recomputes <see cref="Heading"/> and <see cref="ProjectStatus"/> from the user's copy and, when a repository keeping
    /// records is open, from the project's trust root.
    /// </summary>
    public void Refresh() {
        ICurrentUser user = m_userLoader();
        ClmsIdentityLink? link = user.Enrollment?.ClmsLink;

        Heading = !user.IsEnrolled
            ? "This computer has no signing key enrolled, so there is nothing a CLMS account could be linked to yet."
            : link is null
                ? user.DisplayName + "'s key " + user.KeyId + " is not linked to a CLMS account."
                : $"{user.DisplayName}'s key {user.KeyId} is linked to {link.Describe()}.";

        bool project_standing = false;
        string? repo_root = m_repoRootProvider();

        if (repo_root is null) {
            ProjectStatus = "No project keeping records is open. A link made now goes into a project with your key the first time you sign something there.";
        }
        else {
            TrustStore store = m_trust.Load(repo_root);
            KeyEnrollment? enrollment = user.KeyId is not null ? store.Find(user.KeyId) : null;

            if (enrollment is null) {
                ProjectStatus = "Your key is not enrolled in the open project yet; the link goes in with it the first time you sign something there.";
            }
            else if (enrollment.ClmsLink is null) {
                ProjectStatus = "The open project records no CLMS link for your key.";
            }
            else {
                // A link on record is standing only if the store accepts it; a withdrawn or
                // non-authentic copy yields null here.
                ClmsIdentityLink? standing = store.ActiveClmsLink(enrollment);
                project_standing = standing is not null;

                ProjectStatus = standing is not null
                    ? "The open project records the link (" + standing.Describe() + "); your key reads there as " + store.EffectiveVetting(enrollment) +
                        (store.ClmsLinkVets
                            ? " — a self-reported seat counts as site-manager-vetted there by policy."
                            : " — the policy there does not let a self-reported seat count on its own; the trust root can cite the link when vetting your key.")
                    : "The open project's copy of the link is " +
                        (enrollment.ClmsLink.IsWithdrawn ? "withdrawn" : "not authentic and ignored") + ": " + enrollment.ClmsLink.Describe() + ".";
            }
        }

        // Linked if either the local copy or the project's standing copy exists, so Unlink stays
        // offered while a project still records a link the user has already removed locally.
        IsLinked = link is not null || project_standing;
        RaiseCommands();
    }

    private void RaiseCommands() {
        (LinkCommand as IDelegateCommand)?.RaiseCanExecuteChanged();
        (UnlinkCommand as IDelegateCommand)?.RaiseCanExecuteChanged();
    }

    private void Fail(string message) {
        Status = message;
        StatusIsError = true;
    }

    private void Succeed(string message) {
        Status = message;
        StatusIsError = false;
    }
}

/// <summary>
/// A view model for one signing tier offered for choice.
/// </summary>
public sealed class SigningTierOptionVM {
    public SigningTierOptionVM(ESigningTier tier, bool available, string? unavailableReason) {
        Tier = tier;
        Label = SigningTiers.Label(tier);
        Description = SigningTiers.Describe(SigningTiers.MethodOf(tier));
        Caveat = SigningTiers.CaveatFor(tier);

        IsAvailable = available;
        UnavailableReason = unavailableReason ?? string.Empty;
    }

    public ESigningTier Tier { get; }

    public string Label { get; }
    public string Description { get; }
    public string Caveat { get; }

    /// <summary>
    /// True when the tier can be chosen.
    /// </summary>
    public bool IsAvailable { get; }

    /// <summary>
    /// Why the tier is not available; empty when it is.
    /// </summary>
    public string UnavailableReason { get; }

    /// <summary>
    /// Whether the tier asks for the identity passphrase (<see cref="ESigningTier.LocalPassphrase"/>).
    /// </summary>
    public bool NeedsPassphrase => Tier == ESigningTier.LocalPassphrase;

    /// <summary>
    /// Whether the tier asks for an X.509 certificate (<see cref="ESigningTier.PkiCert"/>).
    /// </summary>
    public bool NeedsCertificate => Tier == ESigningTier.PkiCert;
}
