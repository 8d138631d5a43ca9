/*
 * Computes the Jira status chip for the workspace's current project and keeps it up to date. The
 * constructor subscribes to changes of the current project and to feature toggles. Each of these
 * calls Attach, which clears the cached binding, credentials and popup and then starts
 * RefreshAsync. A refresh pass reads the project's binding, looks up stored credentials for the
 * site host and counts linked items. It then applies a provisional state through the static Decide
 * and Describe. When that state is Checking, it runs a timed probe on a worker thread and applies
 * the final state. A generation counter and a pending flag let refresh requests coalesce while a
 * pass runs.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using PelteRa.Interop.Jira;
using PelteRa.Models.Projects;
using PelteRa.Services;
using PelteRa.Services.FeatureManagement;
using PelteRa.Services.Jira;
using PelteRa.ViewModels.Services.Jira;
using Utilities.DotNet.Observables;
using Utilities.DotNet.Services;
using Utilities.DotNet.WPF.Commands;

namespace PelteRa.ViewModels.Workspace
{
	/// <summary>
	/// Drives the Jira status chip and its popup: whether the open project is bound to a Jira Cloud site,
	/// whether credentials are stored, an async reachability/auth probe, and how many of the project's
	/// items carry a Jira link.
	/// </summary>
	public sealed class JiraStatusVM : ObservableDisposableObject
	{
		/// <summary>The chip state (drives the dot colour and popup actions).</summary>
		public EJiraState State { get => m_state; private set { if (m_state == value) return; m_state = value; OnPropertyChanged(nameof(IsBound)); OnPropertyChanged(); } }
		private EJiraState m_state;
		/// <summary>
		/// These string setters skip equal values, compared first by reference and then by ordinal
		/// text, so assigning the same text raises no PropertyChanged.
		/// </summary>
		public string StateText { get => m_stateText; private set { if (m_stateText == value || (m_stateText != null && value != null && string.Equals(m_stateText, value, StringComparison.Ordinal))) return; m_stateText = value; OnPropertyChanged(); } }
		private string m_stateText = string.Empty;
		public string DetailText { get => m_detailText; private set { if (m_detailText == value || (m_detailText != null && value != null && string.Equals(m_detailText, value, StringComparison.Ordinal))) return; m_detailText = value; OnPropertyChanged(); } }
		private string m_detailText = string.Empty;
		public string ToolTipText { get => m_toolTipText; private set { if (m_toolTipText == value || (m_toolTipText != null && value != null && string.Equals(m_toolTipText, value, StringComparison.Ordinal))) return; m_toolTipText = value; OnPropertyChanged(); } }
		private string m_toolTipText = string.Empty;
		public string LastOperation { get => m_lastOperation; private set { if (m_lastOperation == value || (m_lastOperation != null && value != null && string.Equals(m_lastOperation, value, StringComparison.Ordinal))) return; m_lastOperation = value; OnPropertyChanged(); } }
		private string m_lastOperation = string.Empty;
		public bool IsBusy { get => m_isBusy; private set { if (m_isBusy == value) return; m_isBusy = value; OnPropertyChanged(); } }
		private bool m_isBusy;
		/// <summary>
		/// Opening the popup starts a refresh through OnIsPopupOpenChanged. Closing it does not.
		/// </summary>
		public bool IsPopupOpen { get => m_isPopupOpen; set { if (m_isPopupOpen == value) return; m_isPopupOpen = value; OnIsPopupOpenChanged(); OnPropertyChanged(); } }
		private bool m_isPopupOpen;

		/// <summary>The bound project key (when bound), shown in the popup body.</summary>
		public string ProjectKey { get => m_projectKey; private set { if (m_projectKey == value || (m_projectKey != null && value != null && string.Equals(m_projectKey, value, StringComparison.Ordinal))) return; m_projectKey = value; OnPropertyChanged(); } }
		private string m_projectKey = string.Empty;

		/// <summary>
		/// True only for the four states reached after a binding was found. Hidden, NotBound and
		/// any other value give false.
		/// </summary>
		public bool IsBound => State is EJiraState.NoCredentials or EJiraState.Checking or EJiraState.Connected or EJiraState.Unreachable;

		public IDelegateCommand RefreshCommand { get; }
		public IDelegateCommand SettingsCommand { get; }
		public IDelegateCommand OpenProjectCommand { get; }
		public IDelegateCommand ImportCommand { get; }

		private readonly WorkspaceVM m_workspace;
		private readonly IFeatureManager m_features;
		private JiraProjectBinding m_binding;
		private bool m_hasCredentials;
		/// <summary>
		/// Incremented once per refresh pass. A probe result whose captured generation no longer
		/// matches is dropped.
		/// </summary>
		private int m_generation;
		private bool m_refreshing;
		/// <summary>
		/// Set by refresh requests that arrive while a pass is running, so the loop in RefreshAsync
		/// makes one more pass instead of overlapping.
		/// </summary>
		private bool m_refreshPending;
		private bool m_disposed;

		/// <summary>
		/// After this delay the probe's cancellation token fires, and the site is reported as
		/// giving no answer.
		/// </summary>
		private static readonly TimeSpan PROBE_TIMEOUT = TimeSpan.FromSeconds(10);

		public JiraStatusVM(WorkspaceVM workspace)
		{
			m_workspace = workspace;
			m_features = ServiceProvider.GetGlobalService<IFeatureManager>();

			RefreshCommand = new DelegateCommand(OnRefresh);
			SettingsCommand = new DelegateCommand(OnSettings);
			OpenProjectCommand = new DelegateCommand(OnOpenProject);
			ImportCommand = new DelegateCommand(() => { IsPopupOpen = false; m_workspace.ImportJiraCommand.Execute(null); });

			m_workspace.PropertyChanged += OnWorkspacePropertyChangedEvent;
			m_features.FeatureUpdated += OnFeatureUpdatedEvent;
			// Runs after both subscriptions, so the chip reflects the project that is already
			// open.
			Attach();
		}

		/// <summary>
		/// Recomputes the chip (cheap checks) and kicks a connectivity probe when bound + credentialled.
		/// Safe to call often.
		/// </summary>
		public void RequestRefresh()
		{
			if (m_disposed) return;
			// The task is discarded. Errors are not observed here, and overlapping calls merge
			// through m_refreshPending.
			_ = RefreshAsync();
		}

		/// <summary>Records the summary of the last operation so the popup shows it, then refreshes.</summary>
		public void ReportOperation(string summary)
		{
			LastOperation = summary;
			RequestRefresh();
		}

		/// <summary>Pure decision: chip state from the gates, the project facts and the probe outcome.
		/// <paramref name="reachable"/> is null while the probe is still pending.</summary>
		public static EJiraState Decide(bool featureEnabled, bool hasProject, bool isBound, bool hasCredentials, bool? reachable)
		{
			// The checks run in priority order. For example, feature on, project open, bound but
			// no credentials gives NoCredentials, whatever reachable holds.
			if (!featureEnabled || !hasProject) return EJiraState.Hidden;
			if (!isBound) return EJiraState.NotBound;
			if (!hasCredentials) return EJiraState.NoCredentials;
			if (reachable == null) return EJiraState.Checking;
			return reachable == true ? EJiraState.Connected : EJiraState.Unreachable;
		}

		/// <summary>Pure copy of the state label.</summary>
		public static string Describe(EJiraState state, string projectKey, int linkedItems)
		{
			// For example, Connected with key ABC and 1 item gives "Jira ABC: 1 linked item".
			// Hidden falls to the default case and gives an empty string, which Apply uses to
			// blank the tooltip.
			switch (state)
			{
				case EJiraState.NotBound: return "Jira: not connected";
				case EJiraState.NoCredentials: return "Jira " + projectKey + ": sign-in needed";
				case EJiraState.Checking: return "Jira " + projectKey + ": checking…";
				case EJiraState.Connected: return "Jira " + projectKey + ": " + linkedItems + " linked item" + Plural(linkedItems);
				case EJiraState.Unreachable: return "Jira " + projectKey + ": unreachable";
				default: return string.Empty;
			}
		}

		protected override void Dispose(bool disposing)
		{
			// Set before unsubscribing, so a refresh still awaiting its probe discards its result
			// when it resumes.
			m_disposed = true;
			if (disposing)
			{
				m_workspace.PropertyChanged -= OnWorkspacePropertyChangedEvent;
				m_features.FeatureUpdated -= OnFeatureUpdatedEvent;
			}
			base.Dispose(disposing);
		}

		private void OnWorkspacePropertyChangedEvent(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(WorkspaceVM.CurrentProject)) Attach();
		}

		private void OnFeatureUpdatedEvent(string featureId)
		{
			if (featureId == nameof(IFeatureManager.IsJiraIntegrationEnabled)) Attach();
		}

		private void OnIsPopupOpenChanged()
		{
			if (IsPopupOpen) _ = RefreshAsync();
		}

		private void OnRefresh()
		{
			IsPopupOpen = false;
			m_workspace.RefreshJiraCommand.Execute(null);
		}

		private void OnSettings()
		{
			IsPopupOpen = false;
			m_workspace.JiraSettingsCommand.Execute(null);
			// Starts a new pass so that the binding and credentials are read again after the
			// settings command runs.
			RequestRefresh();
		}

		private void OnOpenProject()
		{
			if (m_binding == null) return;
			IsPopupOpen = false;
			// Trailing slashes on the base URL are trimmed, so key ABC always yields the base URL
			// plus a single "/browse/ABC". Any exception from launching it through the shell is
			// ignored.
			string url = m_binding.BaseUrl.TrimEnd('/') + "/browse/" + m_binding.ProjectKey;
			try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
		}

		private void Attach()
		{
			// Cached facts are cleared before the new pass, so OnOpenProject has no binding to use
			// until RefreshAsync loads it again.
			m_binding = null;
			m_hasCredentials = false;
			LastOperation = string.Empty;
			IsPopupOpen = false;
			_ = RefreshAsync();
		}

		private async Task RefreshAsync()
		{
			if (m_disposed) return;
			// A call that arrives during a pass only marks it pending and returns. The running
			// pass loops once more to pick it up.
			if (m_refreshing)
			{
				m_refreshPending = true;
				return;
			}

			m_refreshing = true;
			try
			{
				do
				{
					m_refreshPending = false;
					int generation = ++m_generation;

					string projectDir = m_workspace.CurrentProject?.ContainerFullPath;
					bool featureOn = m_features.IsJiraIntegrationEnabled;
					// With no current project, no binding is loaded, and host and credentials stay
					// null as well.
					m_binding = projectDir == null ? null : JiraProjectBinding.Load(projectDir);
					string host = (m_binding == null) ? null : JiraCredentialService.HostOf(m_binding.BaseUrl);
					(string email, string token)? credentials = (host == null) ? null : new JiraCredentialService().Get(host);
					m_hasCredentials = credentials != null;
					ProjectKey = m_binding?.ProjectKey ?? string.Empty;

					IProject project = m_workspace.CurrentProject;
					int linked = project == null ? 0 : CountLinkedItems(project);

					// Passing null for reachable means the state can be Checking at most. The chip
					// shows "checking…" before any network call.
					EJiraState state = Decide(featureOn, projectDir != null, m_binding != null, m_hasCredentials, null);
					Apply(state, linked, host, null);

					if (state == EJiraState.Checking)
					{
						IsBusy = true;
						(bool reachable, string displayName, string error) = await Task.Run(() => Probe(m_binding, credentials.Value));
						// Returning here also ends the do-loop. The finally block still clears
						// m_refreshing and IsBusy.
						if (m_disposed || generation != m_generation) return;
						IsBusy = false;
						// The first four gates are already known to be true, because the state was
						// Checking. The detail shows the display name on success and the error
						// text on failure.
						Apply(Decide(featureOn, true, true, true, reachable), linked, host, reachable ? displayName : error);
					}
				}
				while (m_refreshPending);
			}
			finally
			{
				m_refreshing = false;
				IsBusy = false;
			}
		}

		private static (bool reachable, string displayName, string error) Probe(JiraProjectBinding binding, (string email, string token) credentials)
		{
			try
			{
				using var timeout = new CancellationTokenSource(PROBE_TIMEOUT);
				using var client = new JiraClient(binding.BaseUrl, credentials.email, credentials.token);
				// Blocks this worker thread until the call returns or the 10-second token cancels
				// it.
				JiraUser me = client.GetMyselfAsync(timeout.Token).GetAwaiter().GetResult();
				return (true, me.DisplayName, null);
			}
			catch (Exception ex)
			{
				// Any failure maps to unreachable. A cancellation gets a fixed message; other
				// exceptions pass on their own message.
				return (false, null, ex is OperationCanceledException ? "no answer from the site" : ex.Message);
			}
		}

		private static int CountLinkedItems(IProject project)
		{
			int count = 0;
			// Recurses into every nested container. It counts items only inside openable
			// structured documents.
			void Walk(IProjectItemContainer container)
			{
				foreach (IProjectItem item in container.Items)
				{
					if (item is IFile file && file.FileType == IFile.EFileType.StructuredDocument && file.IsDocumentOpenable
						&& file.Document is PelteRa.Models.Components.StructuredDocuments.IStructuredDocument doc)
					{
						foreach (PelteRa.Models.Components.StructuredDocuments.Items.IStructuredDocumentItem documentItem in doc.Items)
						{
							// Each document item with a non-null linked key adds one.
							if (JiraSyncOperations.LinkedKey(documentItem) != null) count++;
						}
					}
					if (item is IProjectItemContainer sub) Walk(sub);
				}
			}

			// If the walk throws, the count gathered so far is returned.
			try { Walk(project); } catch { }
			return count;
		}

		private void Apply(EJiraState state, int linked, string host, string probeText)
		{
			State = state;
			StateText = Describe(state, ProjectKey, linked);
			// Raised here as well as in the State setter, so bindings re-evaluate even when State
			// did not change.
			OnPropertyChanged(nameof(IsBound));

			string detail;
			switch (state)
			{
				case EJiraState.NotBound: detail = "Bind this project to a Jira Cloud site to link requirements to issues."; break;
				case EJiraState.NoCredentials: detail = host + " · enter your email and API token in the Jira settings."; break;
				case EJiraState.Checking: detail = host + " · checking the connection…"; break;
				// For example, host "site", user "Ann" and 2 items give "site · signed in as Ann ·
				// 2 linked items.".
				case EJiraState.Connected: detail = host + " · signed in as " + probeText + " · " + linked + " linked item" + Plural(linked) + "."; break;
				case EJiraState.Unreachable: detail = host + " · " + probeText; break;
				default: detail = string.Empty; break;
			}

			DetailText = detail;
			// Empty when the state text is empty, as for Hidden. Otherwise it is the state line
			// and the detail line.
			ToolTipText = StateText.Length == 0 ? string.Empty : StateText + "\n" + DetailText;
		}

		private static string Plural(int count)
		{
			// Only exactly 1 drops the suffix, so 0 and 2 both get "s".
			return count == 1 ? string.Empty : "s";
		}
	}
}
