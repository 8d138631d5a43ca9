using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using PropertyChanged;
using PelteRa.Assessment.Core.Governance;
using PelteRa.Services.Governance;
using PelteRa.Services.Identity;
using Utilities.DotNet.WPF.Commands;

namespace PelteRa.ViewModels.Dialogs.Governance;

/// <summary>
///   View model for delegating your own rights.
///   It lends the rights the current person holds to somebody else, for a
///   stated time: shows what you hold that may be lent, the people who have a say
///   here, and every delegation on this project; and you lend, or, as a holder of
///   `policy.edit`, revoke.
///
///   Where this stops: it lends rights, it does not create people. A delegate has
///   to be an identity the project already knows, which is what
///   <see cref="People" /> is: the people with a grant on this repository.
///   Adding a member is <see cref="AddMemberVM" />; lending is this.
/// </summary>
[AddINotifyPropertyChangedInterface]
public sealed class DelegateAccessVM : INotifyPropertyChanged
{
    private readonly string m_repoRoot;
    private readonly ICurrentUser m_user;
    private readonly ProjectPolicyService m_service;

    // What is lent under the current policy; null with no policy (nothing to lend).
    private ProjectPolicy? m_policy;

    /// <summary>One row per right the current person holds that may be lent.</summary>
    public ObservableCollection<DelegableRowVM> Rows { get; } = [];

    /// <summary>The people a delegation can go to.</summary>
    public ObservableCollection<PersonChoice> People { get; } = [];

    public string Heading { get; private set; } = string.Empty;

    public string Explanation { get; private set; } = string.Empty;

    public PersonChoice? SelectedPerson { get; set; }

    public string DelegateUserId { get; set; } = string.Empty;

    public string DelegateName { get; set; } = string.Empty;

    public int Days { get; set; } = 14;

    public int MaxDays { get; private set; } = DelegationRules.DEFAULT_MAX_DAYS;

    public string Reason { get; set; } = string.Empty;

    /// <summary>Every delegation on this project, ended or not, for the list.</summary>
    public ObservableCollection<ActiveDelegationRowVM> Delegations { get; } = [];

    public string Status { get; private set; } = string.Empty;

    public bool StatusIsError { get; private set; }

    public ICommand DelegateCommand { get; }

    public ActiveDelegationRowVM? SelectedDelegation { get; set; }

    public string RevokeReason { get; set; } = string.Empty;

    public ICommand RevokeCommand { get; }

    /// <summary>
    ///   Policy loaded, at least one right ticked, a delegate chosen, a length
    ///   within the cap. Each right the list shows is a right this person holds, so
    ///   no per-row check is needed: <c>Delegate</c> rechecks it when it runs.
    /// </summary>
    public bool CanDelegate =>
        m_policy is not null
        && Rows.Any(r => r.IsSelected)
        && !string.IsNullOrWhiteSpace(DelegateUserId)
        && Days > 0
        && Days <= MaxDays;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The grouped plan: one <see cref="Delegation" /> per scope, as the policy stores them.</summary>
    public IReadOnlyList<(string Scope, IReadOnlyList<string> Capabilities)> Planned() =>
        [
            .. Rows
                .Where(r => r.IsSelected)
                .GroupBy(r => r.Scope, StringComparer.OrdinalIgnoreCase)
                .Select(g => (g.Key, (IReadOnlyList<string>)[.. g.Select(r => r.CapabilityId).Distinct(StringComparer.Ordinal)])),
        ];

    private void OnSelectedPersonChanged()
    {
        // Clearing the choice leaves the last id and name in place, so a typed or previously
        // picked delegate stays.
        if (SelectedPerson is null) return;

        DelegateUserId = SelectedPerson.UserId;
        DelegateName = SelectedPerson.DisplayName;
    }

    // Raise can-execute here, every time one of the inputs changes.
    private void OnDelegateUserIdChanged()
    {
        (DelegateCommand as IDelegateCommand)?.RaiseCanExecuteChanged();
    }

    private void OnDaysChanged()
    {
        (DelegateCommand as IDelegateCommand)?.RaiseCanExecuteChanged();
    }

    private void OnSelectedDelegationChanged()
    {
        (RevokeCommand as IDelegateCommand)?.RaiseCanExecuteChanged();
    }

    public DelegateAccessVM(string repoRoot, ICurrentUser? user = null, ProjectPolicyService? service = null)
    {
        m_repoRoot = repoRoot;
        m_user = user ?? CurrentUser.Load();
        m_service = service ?? new ProjectPolicyService();
        // Both commands read their state lazily, so they are created before Refresh, which raises
        // their can-execute.
        DelegateCommand = new DelegateCommand(OnDelegate, () => CanDelegate);
        RevokeCommand = new DelegateCommand(OnRevoke, () => SelectedDelegation?.CanRevoke == true);
        Refresh();
    }

    public void Refresh()
    {
        m_policy = m_service.Load(m_repoRoot).Policy;
        // The cap comes from the policy and falls back to 90 with none; Days is clamped down so a
        // shorter cap in a reloaded policy does not leave the form invalid.
        MaxDays = m_policy?.MaxDelegationDaysOrDefault ?? DelegationRules.DEFAULT_MAX_DAYS;
        if (Days > MaxDays)
            Days = MaxDays;

        Rows.Clear();
        People.Clear();
        if (m_policy is null)
        {
            Heading = "No policy: everyone may do everything here, so there is nothing to delegate.";
            Explanation = string.Empty;
        }
        else
        {
            var now = DateTimeOffset.UtcNow;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only your own grants active now count, matched by user id regardless of case; a
            // grant that has lapsed or not yet begun lends nothing.
            foreach (var g in m_policy.Grants.Where(g => string.Equals(g.UserId, m_user.UserId, StringComparison.OrdinalIgnoreCase) && g.IsActiveAt(now)))
            {
                // A grant of `*` is rights over everything, including the ones no one
                // may delegate; list the delegable ones by name instead.
                var caps = PolicyEvaluator.Expand(m_policy, g).Contains("*", StringComparer.Ordinal)
                    ? Capabilities.All.Select(c => c.Id)
                    : PolicyEvaluator.Expand(m_policy, g);
                foreach (var cap in caps)
                {
                    var info = Capabilities.Find(cap);
                    // Rights unknown to the capability list, and those DelegationRules forbids,
                    // are left out even under a `*` grant.
                    if (info is null || !DelegationRules.IsDelegable(cap))
                        continue;

                    // A project-wide right lent to one named place would not be the
                    // right again, only a piece of it.
                    if (info.ProjectWide && g.Scope is not null)
                        continue;

                    // The key joins right and scope, so the same right reached through two grants
                    // on one scope shows once, while the same right on two scopes gives two rows;
                    // an empty scope stands for the whole project.
                    if (!seen.Add(cap + "@" + (g.Scope ?? string.Empty)))
                        continue;

                    Rows.Add(new DelegableRowVM(cap, info.Title, g.Scope));
                }
            }

            // Ticking a row changes CanDelegate, which Fody does not track, so each row's change
            // must raise can-execute itself; rows are rebuilt on every refresh, so the handlers go
            // with them.
            foreach (var row in Rows)
                row.PropertyChanged += (_, _) => (DelegateCommand as IDelegateCommand)?.RaiseCanExecuteChanged();

            // The people this project knows of: everyone with a grant but yourself,
            // by display name, which is what the policy stores.
            foreach (var g in m_policy.Grants
                         .Where(g => !string.Equals(g.UserId, m_user.UserId, StringComparison.OrdinalIgnoreCase))
                         .GroupBy(g => g.UserId, StringComparer.OrdinalIgnoreCase)
                         .Select(g => g.First())
                         .OrderBy(g => g.DisplayName, StringComparer.CurrentCultureIgnoreCase))
            {
                People.Add(new PersonChoice(g.UserId, string.IsNullOrWhiteSpace(g.DisplayName) ? g.UserId : g.DisplayName));
            }

            Heading = Rows.Count == 0
                ? m_user.DisplayName + " holds nothing that can be delegated in this project."
                : "Lend what you hold, " + m_user.DisplayName + ": tick the rights, pick the person and the length. "
                  + "Nothing lent exceeds what you hold, and it stops the moment your own right does.";
            Explanation = $"A delegation lasts at most {MaxDays} days here; 'Edit the policy' is never delegable. "
                          + "Every record made under it says so, as ordinary provenance. "
                          + "Anyone can see every delegation below; the delegator, or a holder of 'Edit the policy', can revoke one early.";
        }

        RefreshDelegations();
        (DelegateCommand as IDelegateCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>Every delegation on this project, ended or not, for the list.</summary>
    private void RefreshDelegations()
    {
        string? selected = SelectedDelegation?.Id;
        Delegations.Clear();
        var now = DateTimeOffset.UtcNow;
        bool canEditPolicy = m_policy is not null && PolicyEvaluator.Holds(m_policy, m_user.UserId, "policy.edit");

        foreach (var d in m_service.Delegations.List(m_repoRoot))
        {
            // Revocation wins over the dates; a delegation whose until-date has passed reads
            // "ended" even if it never came into force.
            string state = d.RevokedUtc is not null
                ? $"revoked {d.RevokedUtc.Value.ToUniversalTime():yyyy-MM-dd} by {d.RevokedBy}"
                : now >= d.UntilUtc ? "ended" : now < d.FromUtc ? "not yet in force" : "active";

            bool mine = string.Equals(d.DelegatorId, m_user.UserId, StringComparison.OrdinalIgnoreCase);
            Delegations.Add(new ActiveDelegationRowVM(
                d.Id,
                d.DelegatorName + (mine ? " (you)" : string.Empty),
                d.DelegateName,
                string.Join(", ", d.Capabilities.Select(Capabilities.TitleOf)),
                d.Scope ?? "whole project",
                $"{d.FromUtc.ToUniversalTime():yyyy-MM-dd} to {d.UntilUtc.ToUniversalTime():yyyy-MM-dd}",
                state,
                CanRevoke: state == "active" && (mine || canEditPolicy)));
        }

        // Refresh rebuilds every row, so the selection is found again by id; if that delegation is
        // gone the selection becomes null and Revoke is disabled.
        SelectedDelegation = Delegations.FirstOrDefault(r => r.Id == selected);
        (RevokeCommand as IDelegateCommand)?.RaiseCanExecuteChanged();
    }

    private void OnDelegate()
    {
        try
        {
            // DelegateUserId and DelegateName are trimmed before they reach the service; a blank
            // name falls back to the id.
            var created = new List<Delegation>();
            // One until-date for the whole batch: the scopes of one delegation are
            // one arrangement, and "for 14 days" means from now, not per row.
            var until = DateTimeOffset.UtcNow.AddDays(Days);
            // One Create per scope: ticking two rights on the whole project and one on a named
            // place makes two delegations sharing one until-date. A failure partway leaves the
            // earlier ones recorded, and the status shows only the error.
            foreach (var (scope, caps) in Planned())
            {
                // m_policy is non-null here because CanDelegate checks it before the command can
                // run.
                created.Add(m_service.Delegations.Create(
                    m_repoRoot, m_policy!, m_user,
                    DelegateUserId.Trim(),
                    string.IsNullOrWhiteSpace(DelegateName) ? DelegateUserId.Trim() : DelegateName.Trim(),
                    caps, scope, until, Reason));
            }

            // Planned() is never empty here, because CanDelegate requires a ticked row, so created
            // holds at least one entry once the loop finishes.
            Status = $"Delegated to {created[0].DelegateName} until {until.ToUniversalTime():yyyy-MM-dd}: "
                     + string.Join("; ", created.Select(d => $"{string.Join(", ", d.Capabilities.Select(Capabilities.TitleOf))} ({d.Scope ?? "whole project"}, {d.Id})"))
                     + ". Every record made under it will say so.";
            StatusIsError = false;
        }
        catch (SigningCancelledException)
        {
            Status = "Delegation cancelled: the signing key was not unlocked.";
            StatusIsError = true;
        }
        catch (PolicyException ex)
        {
            Status = ex.Message;
            StatusIsError = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Status = "Could not record the delegation: " + ex.Message;
            StatusIsError = true;
        }

        // Runs after success and failure alike, so the list shows whatever the service recorded
        // before any exception.
        RefreshDelegations();
    }

    private void OnRevoke()
    {
        if (SelectedDelegation is null)
            return;

        try
        {
            // m_policy is passed as it stands; CanRevoke needs an active row, and the service
            // rechecks the rights.
            Delegation d = m_service.Delegations.Revoke(m_repoRoot, m_policy!, m_user, SelectedDelegation.Id, RevokeReason);
            Status = $"Delegation {d.Id} revoked; what was done under it before now stands.";
            StatusIsError = false;
        }
        catch (SigningCancelledException)
        {
            Status = "Revocation cancelled: the signing key was not unlocked.";
            StatusIsError = true;
        }
        catch (PolicyException ex)
        {
            Status = ex.Message;
            StatusIsError = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Status = "Could not revoke the delegation: " + ex.Message;
            StatusIsError = true;
        }

        RefreshDelegations();
    }
}

/// <summary>
///   One delegation on the project, for the operator to see what is lent and revoke it.
///   <see cref="CanRevoke" /> says whether the current person may end it: the
///   delegator may at any time, and a holder of `policy.edit` (the owner) may as
///   well.
/// </summary>
public sealed record ActiveDelegationRowVM(
    string Id,
    string From,
    string To,
    string What,
    string Where,
    string Window,
    string State,
    bool CanRevoke);
