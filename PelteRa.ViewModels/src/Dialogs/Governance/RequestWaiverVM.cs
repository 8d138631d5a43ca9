/*
 * Collects a waiver request for one refused capability and hands it to the waiver service on
 * submit. The constructor fixes the capability, scope and refusal text. The user edits the reason,
 * the single-use flag and the expiry day. OnSubmit turns these into the service call, reports the
 * outcome through Status and StatusIsError, and raises Submitted only when the request succeeded.
 */
#nullable enable

using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

using PropertyChanged;

using PelteRa.Assessment.Core.Governance;
using PelteRa.Services.Governance;
using PelteRa.Services.Identity;

using Utilities.DotNet.WPF.Commands;

namespace PelteRa.ViewModels.Dialogs.Governance;

/// <summary>
/// Why a refused capability cannot be switched on, and how to fix that: request a waiver for the one
/// walled gate, on the named capability, for the exact scope the refusal named. The request enters
/// review; a holder of <c>policy.waive</c> decides it. Nothing here grants or switches anything on.
/// </summary>
public sealed class RequestWaiverVM : INotifyPropertyChanged
{
	public event PropertyChangedEventHandler? PropertyChanged;

	private readonly String m_repoRoot;
	private readonly ICurrentUser m_user;
	private readonly ProjectWaiverService m_service;

	public RequestWaiverVM(String repoRoot, String capability, String? scope, String refusal,
		ICurrentUser? user = null, ProjectWaiverService? service = null)
	{
		m_repoRoot = repoRoot;
		m_user = user ?? CurrentUser.Load();
		m_service = service ?? new ProjectWaiverService();

		Capability = capability;
		CapabilityTitle = Capabilities.TitleOf(capability);
		Scope = scope ?? String.Empty;
		// A null scope marks a project-wide request; Scope then starts empty and, even if edited,
		// is not sent on submit.
		IsProjectWide = scope == null;
		Refusal = refusal;

		// The default expiry is tomorrow; it is used only once SingleUse is cleared.
		ExpiresOn = DateTime.Today.AddDays(1);

		SubmitCommand = new DelegateCommand(OnSubmit);
	}

	public String Capability         { get; }
	public String CapabilityTitle    { get; }
	public String Refusal            { get; }
	public String Scope              { get; set; }
	public Boolean IsProjectWide     { get; }
	public String Reason             { get; set; } = String.Empty;
	public Boolean SingleUse         { get; set; } = true;
	public DateTime ExpiresOn        { get; set; }
	public String RequesterSummary   => "Requested as " + m_user.DisplayName + ".";

	public String Status             { get; private set; } = String.Empty;
	public Boolean StatusIsError     { get; private set; }

	public Waiver? Requested         { get; private set; }

	public ICommand SubmitCommand        { get; }
	public event Action? Submitted;

	//----------------------------------------------------------------------------------
	private void OnSubmit()
	{
		try
		{
			// A single-use request carries no expiry. Otherwise the chosen day ends at its last
			// tick, 23:59:59.9999999 local time, with the local UTC offset in force on that day
			// rather than today's.
			DateTimeOffset? expiresUtc = SingleUse ? null
				: new DateTimeOffset(ExpiresOn.Date.AddDays(1).AddTicks(-1), TimeZoneInfo.Local.GetUtcOffset(ExpiresOn));

			Requested = m_service.Request(m_repoRoot, m_user, Capability,
				IsProjectWide ? null : Scope, Reason, expiresUtc, SingleUse);

			Status = "Requested " + Requested.Id + ". A holder of 'Grant waivers' decides it under Assessment ▸ Policy waivers.";
			StatusIsError = false;
			Submitted?.Invoke();
		}
		catch (SigningCancelledException)
		{
			// A cancelled signing prompt gets its own message, caught before the general handler
			// that would show the raw exception text.
			Status = "Not requested: the signing key was not unlocked.";
			StatusIsError = true;
		}
		catch (Exception ex)
		{
			Status = "Not requested: " + ex.Message;
			StatusIsError = true;
		}
	}
}
