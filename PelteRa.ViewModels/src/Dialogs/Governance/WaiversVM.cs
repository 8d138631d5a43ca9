/*
 * Lists a project's policy waivers and lets the current user grant, deny or revoke the selected
 * one. Refresh rebuilds the rows from the waiver service, keeps the selection by id and recomputes
 * the heading. Each decision or revocation goes through the service and, on success, clears the
 * reason and refreshes. The commands are enabled by the selected row's state and by whether the
 * loaded policy gives the user policy.waive for that row's scope.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;

using PropertyChanged;

using PelteRa.Assessment.Core.Governance;
using PelteRa.Services.Governance;
using PelteRa.Services.Identity;

using Utilities.DotNet.WPF.Commands;

namespace PelteRa.ViewModels.Dialogs.Governance;

/// <summary>
/// Decision of a project's policy waivers: all requests listed with their effective state, and the holder
/// of <c>policy.waive</c> decides each. Granting and denying are attributed to whoever decides; a
/// requester cannot decide their own.
/// </summary>
public sealed class WaiversVM : INotifyPropertyChanged
{
	public event PropertyChangedEventHandler? PropertyChanged;

	private readonly String m_repoRoot;
	private readonly ICurrentUser m_user;
	private readonly ProjectWaiverService m_service;
	private readonly ProjectPolicyService m_policyService;

	public ObservableCollection<WaiverRowVM> Items { get; } = new();

	public WaiverRowVM? Selected { get; set; }

	public String DecisionReason { get; set; } = String.Empty;

	public String Heading        { get; private set; } = String.Empty;
	public String Status         { get; private set; } = String.Empty;
	public Boolean StatusIsError { get; private set; }

	public ICommand GrantCommand   { get; }
	public ICommand DenyCommand    { get; }
	public ICommand RevokeCommand  { get; }
	public ICommand RefreshCommand { get; }

	public WaiversVM(String repoRoot, ICurrentUser? user = null, ProjectWaiverService? service = null, ProjectPolicyService? policy = null)
	{
		m_repoRoot = repoRoot;
		m_user = user ?? CurrentUser.Load();
		m_policyService = policy ?? new ProjectPolicyService();
		// When no waiver service is supplied, the one created shares this policy service, so
		// decisions and enable checks read policy through one instance.
		m_service = service ?? new ProjectWaiverService(policy: m_policyService);

		GrantCommand   = new DelegateCommand(() => Decide(grant: true),  () => CanDecideSelected);
		DenyCommand    = new DelegateCommand(() => Decide(grant: false), () => CanDecideSelected);
		RevokeCommand  = new DelegateCommand(OnRevoke,                   () => CanRevokeSelected);
		RefreshCommand = new DelegateCommand(Refresh);

		Refresh();
	}

	/// <summary>
	/// Decisions apply only to rows whose stored state is Pending; the requester-cannot-decide
	/// rule is left to the service, whose exception text becomes the status.
	/// </summary>
	public Boolean CanDecideSelected =>
		Selected != null && Selected.Waiver.State == EWaiverState.Pending && HoldsWaiveFor(Selected.Waiver.Scope);
	/// <summary>
	/// Revocation checks the effective state at call time, so a grant whose expiry has passed
	/// cannot be revoked even if its row, built before it expired, still reads Granted.
	/// </summary>
	public Boolean CanRevokeSelected =>
		Selected != null && WaiverRules.EffectiveState(Selected.Waiver, DateTimeOffset.UtcNow) == EWaiverState.Granted
		&& HoldsWaiveFor(Selected.Waiver.Scope);

	private Boolean HoldsWaiveFor(String? scope)
	{
		// The policy is loaded anew on every check; a null scope asks whether the user holds the
		// permission project-wide.
		return PolicyEvaluator.Holds(m_policyService.Load(m_repoRoot).Policy, m_user.UserId, "policy.waive", scope, null);
	}

	//----------------------------------------------------------------------------------

	public void Refresh()
	{
		// The id is taken before Clear so the same waiver can be reselected among the rebuilt
		// rows. If it is gone, the first row is chosen, and with no rows Selected becomes null.
		String? selectedId = Selected?.Id;
		Items.Clear();

		var all = m_service.List(m_repoRoot);
		foreach (Waiver w in all)
		{
			// Effective state is fixed at refresh time, so a row's State text stays as computed
			// until the next refresh.
			Items.Add(new WaiverRowVM(w, WaiverRules.EffectiveState(w, DateTimeOffset.UtcNow), m_service.History(m_repoRoot, w)));
		}

		Selected = Items.FirstOrDefault(i => i.Id == selectedId) ?? Items.FirstOrDefault();

		// Pending counts stored Pending states, not effective ones.
		Int32 pending = all.Count(w => w.State == EWaiverState.Pending);
		Boolean projectWide = HoldsWaiveFor(null);
		// With 5 waivers of which 2 are stored Pending, the heading starts "5 waiver(s), 2
		// pending. " and continues with whether the user holds the permission project-wide.
		Heading = String.Concat(all.Count, " waiver(s), ", pending, " pending. ",
			projectWide ? "You hold 'Grant waivers' for the whole project."
				: "Decisions need 'Grant waivers'; you can decide only within the scopes it is granted to you for.",
			" A requester cannot decide their own request.");

		// Selected was replaced above, so the commands must re-query whether they can run.
		RaiseCommands();
	}

	private void Decide(Boolean grant)
	{
		if (Selected == null) { return; }

		try
		{
			Waiver updated = m_service.Decide(m_repoRoot, m_user, Selected.Id, grant, DecisionReason);
			Status = updated.Id + " " + updated.State + ".";
			StatusIsError = false;
			// The reason is cleared only on success, and Refresh then restores the selection by
			// id. On failure the reason stays for another attempt and the list is not reloaded.
			DecisionReason = String.Empty;
			Refresh();
		}
		catch (SigningCancelledException)
		{
			Status = "Not decided: the signing key was not unlocked.";
			StatusIsError = true;
		}
		catch (Exception ex)
		{
			Status = ex.Message;
			StatusIsError = true;
		}
	}

	private void OnRevoke()
	{
		if (Selected == null) { return; }

		try
		{
			Waiver updated = m_service.Revoke(m_repoRoot, m_user, Selected.Id, DecisionReason);
			Status = updated.Id + " revoked.";
			StatusIsError = false;
			DecisionReason = String.Empty;
			Refresh();
		}
		catch (SigningCancelledException)
		{
			Status = "Not revoked: the signing key was not unlocked.";
			StatusIsError = true;
		}
		catch (Exception ex)
		{
			Status = ex.Message;
			StatusIsError = true;
		}
	}

	private void RaiseCommands()
	{
		(GrantCommand as IDelegateCommand)?.RaiseCanExecuteChanged();
		(DenyCommand as IDelegateCommand)?.RaiseCanExecuteChanged();
		(RevokeCommand as IDelegateCommand)?.RaiseCanExecuteChanged();
	}

	/// <summary>
	/// Raising the commands lets their enabled state follow the newly selected row.
	/// </summary>
	private void OnSelectedChanged() => RaiseCommands();
}

/// <summary>One waiver row, with its effective state (an expired Granted row reads Expired).</summary>
public sealed class WaiverRowVM
{
	public WaiverRowVM(Waiver waiver, EWaiverState effective, IReadOnlyList<Waiver> history)
	{
		Waiver = waiver;
		Id = waiver.Id;
		// The effective state passed in is shown, not the stored one, so this text can differ from
		// Waiver.State.
		State = effective.ToString();
		Requester = waiver.RequesterName;
		Capability = Capabilities.TitleOf(waiver.Capability);
		Scope = waiver.Scope ?? "(project-wide)";
		Reason = waiver.Reason;
		// Single use takes precedence over an expiry; with neither, the bound shows a dash.
		Bound = waiver.SingleUse ? "single use"
			: waiver.ExpiresUtc is { } exp ? "until " + exp.ToUniversalTime().ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture)
			: "—";
		Requested = waiver.RequestedUtc.ToUniversalTime().ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture);
		// A missing decider shows a dash; a decision reason, when present, follows the name after
		// a colon.
		Decision = waiver.DeciderName == null ? "—" : waiver.DeciderName + (String.IsNullOrEmpty(waiver.DecisionReason) ? String.Empty : ": " + waiver.DecisionReason);
		// Entries W1 Denied with reason "late" and W2 Revoked with none give "Earlier: W1 Denied
		// (late); W2 Revoked". No history gives an empty string, which HasHistory reads as false.
		History = history.Count == 0 ? String.Empty :
			"Earlier: " + String.Join("; ", history.Select(h => String.Concat($"{h.Id} {h.State}",
				String.IsNullOrEmpty(h.DecisionReason) ? String.Empty : " (" + h.DecisionReason + ")")));
	}

	public Waiver  Waiver    { get; }
	public String  Id        { get; }
	public String  State     { get; }
	public String  Requester { get; }
	public String  Capability { get; }
	public String  Scope     { get; }
	public String  Reason    { get; }
	public String  Bound     { get; }
	public String  Requested { get; }
	public String  Decision  { get; }
	public String  History   { get; }
	public Boolean HasHistory => History.Length > 0;
}
