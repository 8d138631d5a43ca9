/*
 * Backs a dialog that enrolls, removes and uses this computer's signing identity. It offers
 * signing tiers and certificates, checks the entered name, passphrase and certificate, and calls
 * the identity manager to enroll or remove a key. Refresh reloads the current user and rebuilds
 * the summary and status texts. It then calls RefreshSession and RefreshGitSigning, which derive
 * the session and git state and re-query the commands' CanExecute. Handlers report outcomes
 * through Fail or Succeed, and most finish by refreshing so the bound text matches what was
 * stored. The repository root is asked for anew on each use, so the commands follow whichever
 * project is currently open.
 */
namespace PelteRa.ViewModels.Dialogs.Identity;

using PelteRa.Assessment.Core.Versioning;
using PelteRa.Services.Git;
using PelteRa.Services.Governance;
using PelteRa.Services.Identity;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Input;
using Utilities.DotNet.WPF.Commands;

public sealed class SigningIdentityVM : INotifyPropertyChanged
{
    private readonly Func<string?> m_repoRootProvider;
    private readonly string m_signingProgramPath;

    public event PropertyChangedEventHandler? PropertyChanged;

    public SigningIdentityVM(Func<string?>? repoRootProvider = null, string? signingProgramPath = null)
    {
        // Certificates is set by its property initializer before the constructor body runs, so
        // this preselects the first certificate, or null when the list is empty.
        SelectedCertificate = Certificates.FirstOrDefault();
        // Without an injected provider, the root is read from the gate's static provider at each
        // call, so a provider assigned later is still seen. A null static provider yields null,
        // which disables the repository commands.
        m_repoRootProvider = repoRootProvider ?? (() => PelteRa.ViewModels.Services.Governance.GovernanceGate.RepoRootProvider?.Invoke());
        // By default the signing program is looked for in the application's base directory.
        m_signingProgramPath = signingProgramPath
            ?? Path.Combine(AppContext.BaseDirectory, "peltera-verify.exe");

        // The command evaluates these predicates on demand, but a view only re-queries them when
        // RaiseCanExecuteChanged is called from the refresh methods below.
        ConfigureGitCommand = new DelegateCommand(OnConfigureGit, () => IsEnrolled && m_repoRootProvider() != null);
        RemoveGitCommand = new DelegateCommand(OnRemoveGit, () => m_repoRootProvider() != null);
        DelegateAccessCommand = new DelegateCommand(OnDelegateAccess, () => m_repoRootProvider() != null);
        LinkClmsCommand = new DelegateCommand(OnLinkClms, () => IsEnrolled);

        // The certificate tier counts as available only when the platform supports it and at least
        // one certificate with a private key was loaded.
        TierOptions = new[]
        {
            new SigningTierOptionVM(ESigningTier.LocalPassphrase, SigningIdentityManager.IsAvailable(ESigningTier.LocalPassphrase), null),
            new SigningTierOptionVM(ESigningTier.DpapiCng, SigningIdentityManager.IsAvailable(ESigningTier.DpapiCng), "Needs Windows."),
            new SigningTierOptionVM(ESigningTier.TpmHello, SigningIdentityManager.IsAvailable(ESigningTier.TpmHello), "No TPM key storage provider is available on this computer."),
            new SigningTierOptionVM(ESigningTier.PkiCert, SigningIdentityManager.IsAvailable(ESigningTier.PkiCert) && Certificates.Count > 0, "No certificate with a private key is in your personal certificate store.")
        };
        // Preselects the first available tier. If none is available, SelectedTier stays null and
        // OnEnroll refuses with a message.
        SelectedTier = TierOptions.FirstOrDefault(t => t.IsAvailable);

        EnrollCommand = new DelegateCommand(OnEnroll);
        RemoveCommand = new DelegateCommand(OnRemove, () => IsEnrolled);
        UnlockCommand = new DelegateCommand(OnUnlock, () => CanUnlock && !HasSession);
        LockCommand = new DelegateCommand(OnLock, () => HasSession);

        // Runs last because it raises CanExecuteChanged on the commands created above and fills
        // DisplayName and Email from the stored identity.
        Refresh();
    }

    /// <summary>
    /// Set only by Refresh from the stored user. It gates the configure-git, remove and link
    /// commands.
    /// </summary>
    public bool IsEnrolled
    {
        get;
        private set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(IsEnrolled));
        }
    }

    public string CurrentSummary
    {
        get;
        private set
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(CurrentSummary));
        }
    } = string.Empty;

    public string CurrentCaveat
    {
        get;
        private set
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(CurrentCaveat));
        }
    } = string.Empty;

    public IReadOnlyList<SigningTierOptionVM> TierOptions { get; }
    /// <summary>
    /// Session lengths in hours offered to the view. SessionHours defaults to 8, one of these
    /// values.
    /// </summary>
    public IReadOnlyList<int> SessionHourOptions { get; } = new[] { 1, 4, 8, 24 };

    // The personal certificate store is only read where it exists (Windows only).
    public IReadOnlyList<CertificateChoice> Certificates { get; } = LoadCertificates();

    /// <summary>
    /// Any exception while reading the store yields an empty list. That also leaves no preselected
    /// certificate and makes the certificate tier unavailable.
    /// </summary>
    private static IReadOnlyList<CertificateChoice> LoadCertificates()
    {
        try
        {
            return OperatingSystem.IsWindows()
                ? PelteRa.Services.Identity.CertificateStoreKeys.List()
                : Array.Empty<CertificateChoice>();
        }
        catch (Exception)
        {
            return Array.Empty<CertificateChoice>();
        }
    }

    public string SelectedCaveat => SelectedTier?.Caveat ?? string.Empty;
    /// <summary>
    /// Changing the tier also raises NeedsPassphrase, NeedsCertificate and SelectedCaveat, because
    /// those getters derive from SelectedTier and have no setters of their own to notify.
    /// </summary>
    public SigningTierOptionVM? SelectedTier
    {
        get;
        set
        {
            if (Equals(field, value))
            {
                return;
            }

            field = value;

            OnPropertyChanged(nameof(NeedsPassphrase));
            OnPropertyChanged(nameof(NeedsCertificate));
            OnPropertyChanged(nameof(SelectedCaveat));
            OnPropertyChanged(nameof(SelectedTier));
        }
    }

    public bool NeedsPassphrase => SelectedTier?.NeedsPassphrase ?? false;
    public bool NeedsCertificate => SelectedTier?.NeedsCertificate ?? false;

    public CertificateChoice? SelectedCertificate
    {
        get;
        set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(SelectedCertificate));
        }
    }

    public string DisplayName
    {
        get;
        set
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(DisplayName));
        }
    } = string.Empty;

    public string Email
    {
        get;
        set
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(Email));
        }
    } = string.Empty;

    /// <summary>
    /// The getter is private, so a binding can push the passphrase in but the view can never read
    /// it back. OnEnroll clears it after a successful enrollment.
    /// </summary>
    public string EnteredPassphrase
    {
        private get;
        set
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(EnteredPassphrase));
        }
    } = string.Empty;

    public string EnteredPassphraseConfirmation
    {
        private get;
        set
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(EnteredPassphraseConfirmation));
        }
    } = string.Empty;

    public string Status
    {
        get;
        private set
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(Status));
        }
    } = string.Empty;

    /// <summary>
    /// Always set together with Status through Fail or Succeed, so the view can style the current
    /// message.
    /// </summary>
    public bool StatusIsError
    {
        get;
        private set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(StatusIsError));
        }
    }

    public ICommand EnrollCommand { get; }
    public ICommand RemoveCommand { get; }

    // Raised after a successful enroll/remove.
    public event Action? IdentityChanged;

    public ICommand DelegateAccessCommand { get; }

    /// <summary>
    /// Does nothing when no project is open. Otherwise it resolves the dialog service from the
    /// global service provider and shows the delegation dialog for that root.
    /// </summary>
    private void OnDelegateAccess()
    {
        var repoRoot = m_repoRootProvider();
        if (repoRoot is null)
        {
            return;
        }

        Utilities.DotNet.Services.ServiceProvider.GetGlobalService<PelteRa.ViewModels.Services.Governance.IDelegateAccessDialogService>()
            .ShowDelegateAccess(repoRoot);
    }

    public string ClmsStatus
    {
        get;
        private set
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(ClmsStatus));
        }
    } = string.Empty;

    public ICommand LinkClmsCommand { get; }

    private void OnLinkClms()
    {
        Utilities.DotNet.Services.ServiceProvider.GetGlobalService<PelteRa.ViewModels.Services.Identity.IClmsLinkDialogService>().ShowClmsLink();
        // Refreshing afterwards picks up any link the dialog recorded and updates ClmsStatus.
        Refresh();
    }

    public string SessionStatus
    {
        get;
        private set
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(SessionStatus));
        }
    } = string.Empty;

    /// <summary>
    /// Set in RefreshSession: true only for an enrolled user whose tier supports sessions. Together
    /// with HasSession, it decides whether Unlock or Lock is enabled.
    /// </summary>
    public bool CanUnlock
    {
        get;
        private set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(CanUnlock));
        }
    }

    /// <summary>
    /// True only when the current session was issued by the user's current key.
    /// </summary>
    public bool HasSession
    {
        get;
        private set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(HasSession));
        }
    }

    /// <summary>
    /// OnUnlock turns this into the session's lifetime, so 8 requests an eight-hour session.
    /// </summary>
    public int SessionHours
    {
        get;
        set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(SessionHours));
        }
    } = 8;

    public ICommand UnlockCommand { get; }
    public ICommand LockCommand { get; }

    public string GitSigningStatus
    {
        get;
        private set
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(GitSigningStatus));
        }
    } = string.Empty;

    public ICommand ConfigureGitCommand { get; }
    public ICommand RemoveGitCommand { get; }

    private void OnConfigureGit()
    {
        var repoRoot = m_repoRootProvider();
        if (repoRoot is null)
        {
            // Unlike OnRemoveGit, a missing project is reported as an error, because configuring
            // needs a target.
            Fail("Open a project that is keeping records first.");
            return;
        }

        // The user is reloaded from storage here rather than taken from earlier state, so an
        // enrollment made elsewhere in the dialog is seen.
        var user = CurrentUser.Load();
        var enrollment = user.Enrollment;
        if (enrollment is null)
        {
            Fail("Enroll a signing key first.");
            return;
        }

        try
        {
            // The project enrolls the key and distributes allowed_signers, so
            // `git log --show-signature` verifies the same way a record does.
            var trustService = new ProjectTrustService(null);
            // The key is enrolled in the project before allowed_signers is written, and git is
            // then pointed at that file's path.
            trustService.EnsureEnrolled(repoRoot, user);
            trustService.WriteAllowedSigners(repoRoot);

            // The imported key is disposed when the try block ends. Git receives only its public
            // key line.
            using var publicKey = EcdsaSignatures.ImportPublicKey(enrollment.PublicKey);
            GitIdentity.ConfigureSigning(
                repoRoot,
                SshSignature.PublicKeyLine(publicKey),
                m_signingProgramPath,
                ProjectTrustService.AllowedSignersPath(repoRoot));

            // Any exception from the trust service, key import or git configuration lands in the
            // catch below, and the status shows its message.
            RefreshGitSigning();
            Succeed("Configured. Commits made at a terminal in this project are now signed with your key"
                + (user.Tier == ESigningTier.LocalPassphrase ? " (the passphrase is asked for in the terminal)" : string.Empty)
                + ", and git log --show-signature verifies them against the project's trust records.");
        }
        catch (Exception ex)
        {
            Fail("Could not configure git: " + ex.Message);
        }
    }

    private void OnRemoveGit()
    {
        var repoRoot = m_repoRootProvider();
        if (repoRoot is null)
        {
            // Without an open project, this quietly does nothing.
            return;
        }

        try
        {
            GitIdentity.RemoveSigning(repoRoot);
            RefreshGitSigning();
            Succeed("Command-line signing is no longer configured for this project. PelteRa's own commits are unaffected.");
        }
        catch (Exception ex)
        {
            Fail("Could not change git's configuration: " + ex.Message);
        }
    }

    private void RefreshGitSigning()
    {
        var repoRoot = m_repoRootProvider();
        // Picks one of three texts: no project, signing configured, or not configured.
        GitSigningStatus = repoRoot is null
            ? "No project keeping records is open."
            : GitIdentity.IsSigningConfigured(repoRoot)
                ? "This project's git signs terminal commits with the enrolled key (gpg.format=ssh, peltera-verify as gpg.ssh.program)."
                : "This project's git does not sign terminal commits yet. PelteRa's own commits sign themselves at Level 2 regardless.";

        (ConfigureGitCommand as IDelegateCommand)?.RaiseCanExecuteChanged();
        (RemoveGitCommand as IDelegateCommand)?.RaiseCanExecuteChanged();
        (DelegateAccessCommand as IDelegateCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Checks run in order and the first failure stops enrollment. For example, a seven-character
    /// passphrase fails the length check before the confirmation is compared.
    /// </summary>
    private void OnEnroll()
    {
        if (SelectedTier is null || !SelectedTier.IsAvailable)
        {
            Fail("Choose an available signing tier.");
            return;
        }

        if (string.IsNullOrWhiteSpace(DisplayName))
        {
            Fail("Enter the name that should appear on the records you sign.");
            return;
        }

        if (SelectedTier.NeedsPassphrase)
        {
            if (EnteredPassphrase.Length < 8)
            {
                Fail("Choose a passphrase of at least 8 characters.");
                return;
            }

            if (EnteredPassphrase != EnteredPassphraseConfirmation)
            {
                Fail("The passphrase and its confirmation differ.");
                return;
            }
        }

        if (SelectedTier.NeedsCertificate && SelectedCertificate is null)
        {
            Fail("Choose a certificate.");
            return;
        }

        try
        {
            // Certificate enrollment is keyed by the chosen certificate's thumbprint. Other tiers
            // pass the passphrase only when the tier needs one, and null otherwise.
            var identity = SelectedTier.NeedsCertificate
                ? SigningIdentityManager.EnrollCertificate(SelectedCertificate!.Thumbprint, DisplayName, Email)
                : SigningIdentityManager.Enroll(
                    SelectedTier.Tier,
                    DisplayName,
                    Email,
                    SelectedTier.NeedsPassphrase ? EnteredPassphrase : null);

            // The passphrase fields are cleared only after success, so a failed enrollment keeps
            // them for another try.
            EnteredPassphrase = EnteredPassphraseConfirmation = string.Empty;
            // Refresh runs before the event is raised, so listeners see the dialog's updated
            // state. If enrollment throws, neither the refresh nor the event happens.
            Refresh();
            Succeed("Enrolled. This computer now signs as " + identity.DisplayName
                + " at " + SigningTiers.Label(identity.Tier)
                + (identity.Tier == ESigningTier.PkiCert ? ", " + identity.Vetting : string.Empty)
                + ". The key is enrolled in a project the first time you sign something there.");

            IdentityChanged?.Invoke();
        }
        catch (Exception ex)
        {
            Fail("Could not enroll: " + ex.Message);
        }
    }

    private void OnRemove()
    {
        try
        {
            // Removing does not touch any project's trust records, as the success message tells
            // the user.
            SigningIdentityManager.Remove();
            Refresh();
            Succeed("Removed. This computer signs as the Windows account name again, "
                + "at Level 0 (claimed). Projects the key was enrolled in keep its "
                + "record; revoke it there if it should no longer be trusted.");

            IdentityChanged?.Invoke();
        }
        catch (Exception ex)
        {
            Fail("Could not remove: " + ex.Message);
        }
    }

    private void Refresh()
    {
        // Every summary, status text and command state below derives from this single fresh load.
        var user = CurrentUser.Load();
        IsEnrolled = user.IsEnrolled;

        // With no email, the angle-bracket part is dropped. The enrollment date is shown in UTC
        // with the invariant culture, for example "2024-03-05". Unenrolled users get the
        // claimed-level text with the account's display name.
        CurrentSummary = user.Enrollment is { } enrollment
            ? enrollment.DisplayName + (enrollment.Email.Length > 0 ? " <" + enrollment.Email + ">" : string.Empty)
              + " — " + SigningTiers.Label(user.Tier) + ", key " + enrollment.KeyId + " on "
              + enrollment.DeviceLabel + ", since "
              + enrollment.EnrolledUtc.ToUniversalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "."
            : user.DisplayName + " — " + SigningTiers.Label(ESigningTier.Claimed) + ": the Windows account name, nothing verified.";
        CurrentCaveat = SigningTiers.CaveatFor(user.Tier);
        // DisplayName and Email are filled only while empty, so text the user has typed survives
        // later refreshes.
        if (DisplayName.Length == 0)
        {
            DisplayName = user.Enrollment?.DisplayName ?? user.DisplayName;
        }
        if (Email.Length == 0)
        {
            Email = user.Enrollment?.Email ?? string.Empty;
        }

        // The link is optional; this reports what was recorded against the account.
        ClmsStatus = user.IsEnrolled
            ? user.Enrollment?.ClmsLink is { } clmsLink
                ? "Linked to " + clmsLink.Describe()
                  + ". The link travels with your key into every project; each project's policy decides whether a self-reported seat counts as vetting, and its trust root can cite the link when vetting your key."
                : "Not linked to a CLMS account. A link records that you signed in to CLMS as a named customer-user, with the seats assigned to that account — evidence of who you are for whoever vets your key, never a dependency: CLMS being unreachable changes nothing here."
            : "Enroll a key first: the CLMS link is signed by it.";

        (RemoveCommand as IDelegateCommand)?.RaiseCanExecuteChanged();
        (LinkClmsCommand as IDelegateCommand)?.RaiseCanExecuteChanged();

        // Session state is refreshed before git state. Both re-raise CanExecuteChanged for their
        // own commands.
        RefreshSession(user);
        RefreshGitSigning();
    }

    // Whether this computer is currently doing something the project can tell
    // apart from Level 0, and what it is doing it with.
    private void RefreshSession(ICurrentUser user)
    {
        // A session whose holder key differs from the user's current key reads as locked, so a
        // leftover session from a removed key is not shown as active.
        var session = SessionKeys.Current();
        CanUnlock = user.IsEnrolled && SessionKeys.CanUnlock(user.Tier);
        HasSession = session is not null && session.HolderKeyId == user.KeyId;

        // Only the local-passphrase tier asks for a passphrase. Every other tier is described as
        // asking for a PIN.
        var proof = user.Tier == ESigningTier.LocalPassphrase ? "passphrase" : "PIN";
        // An empty text when not enrolled. Otherwise the text says the tier signs without
        // prompting, that the session is locked, or that it is unlocked until the local expiry
        // time.
        SessionStatus = !user.IsEnrolled ? string.Empty
            : !CanUnlock
                ? SigningTiers.Label(user.Tier) + " signs without a prompt: receipts and PelteRa's commits use your key as it is."
                : !HasSession
                    ? "Locked: " + SigningTiers.Label(user.Tier) + " asks for your " + proof + " at every signature, so receipts are claimed (Level 0) and PelteRa's commits stay "
                      + "unsigned. Unlock a session to sign them with a time-limited key issued by yours — one prompt now, none until it expires."
                    : "Unlocked until " + session!.ExpiresUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
                      + ": receipts and PelteRa's commits sign with session key " + session.KeyId + ", "
                      + "which your key issued; every record made with it says so. Approvals and seals still ask for your " + proof + ".";

        (UnlockCommand as IDelegateCommand)?.RaiseCanExecuteChanged();
        (LockCommand as IDelegateCommand)?.RaiseCanExecuteChanged();
    }

    private void OnUnlock()
    {
        try
        {
            // The user is reloaded so the unlock uses the current stored identity. The session is
            // labelled with the machine name.
            var session = SessionKeys.Unlock(
                CurrentUser.Load(),
                TimeSpan.FromHours(SessionHours),
                Environment.MachineName);
            Succeed($"Unlocked until {session.ExpiresUtc.ToLocalTime():yyyy-MM-dd HH:mm}. "
                + $"Receipts and commits now sign with session key {session.KeyId}, issued by your key.");
        }
        catch (SigningCancelledException)
        {
            Fail("Unlock cancelled; nothing changed.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentOutOfRangeException
            or IOException or CryptographicException or PlatformNotSupportedException)
        {
            Fail("Could not unlock a session: " + ex.Message);
        }

        // Runs after success and after both handled failures, so the Unlock and Lock commands
        // match the session that now exists.
        RefreshSession(CurrentUser.Load());
    }

    private void OnLock()
    {
        // The lock is reported as successful without checking for a session. The refresh below
        // then shows the locked state.
        SessionKeys.Lock();
        Succeed("Session locked. What the session key signed stands; from now on "
            + "receipts are claimed and commits unsigned until you unlock again.");
        RefreshSession(CurrentUser.Load());
    }

    /// <summary>
    /// Keeps Status and StatusIsError consistent. Each outcome replaces the previous message rather
    /// than adding to it.
    /// </summary>
    private void Fail(string message)
    {
        Status = message;
        StatusIsError = true;
    }

    private void Succeed(string message)
    {
        Status = message;
        StatusIsError = false;
    }

    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
