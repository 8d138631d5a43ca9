/*
 * Drives a five-step wizard that takes the user through choosing a baseline scope, naming the
 * baseline, previewing the files it covers, optionally signing, and sealing it. Each piece of step
 * state lives in a private field. Its setter raises change notifications for every derived
 * property that reads it, so CanGoNext, ValidationMessage and the labels stay in step with the
 * bound view. GoNext is the way forward: it lists files when leaving the Name step and calls Seal
 * when leaving the Sign step. Seal creates the baseline and may sign it through the versioning
 * service, turning failures into result text instead of exceptions.
 */
using PelteRa.Assessment.Core.Versioning;
using PelteRa.Services.Governance;
using PelteRa.Services.Identity;
using PelteRa.ViewModels.Services.Versioning;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;


namespace PelteRa.ViewModels.Dialogs.Versioning
{
	public sealed class CreateBaselineWizardVM : INotifyPropertyChanged
	{
		/// <summary>
		/// Must match the number of wizard steps, because StepCounter prints it as the total.
		/// </summary>
		private const int STEP_COUNT = 5;
		private readonly string m_repoRoot;
		private readonly string m_projectDirectory;
		private readonly ProjectVersioningService m_versioning;
		private readonly ICurrentUser m_user;
		/// <summary>
		/// The same instance supplies signing to the default versioning service and enrols the user
		/// before a first signature in Seal.
		/// </summary>
		private readonly ProjectTrustService m_trust = new ProjectTrustService(null);

		/// <summary>
		/// Starts at the enum's zero value. StepCounter and GoBack treat the step values as
		/// consecutive integers in wizard order, so Scope at 0 reads "Step 1 of 5".
		/// </summary>
		private EBaselineWizardStep m_currentStep;
		private bool m_isWholeProject;
		private string m_folderPath;
		private string m_name = string.Empty;
		private string m_description = string.Empty;
		private IReadOnlyList<string> m_files = System.Array.Empty<string>();
		private bool m_signNow;
		/// <summary>
		/// Default intent text, passed to SignBaseline unless the user edits it.
		/// </summary>
		private string m_signIntent = "Authored this baseline";
		/// <summary>
		/// Non-null once a baseline has been created. Seal uses it to refuse a second creation and
		/// to tell a signing failure apart from a creation failure.
		/// </summary>
		private BaselineManifest m_sealedManifest;
		/// <summary>
		/// Null until Seal has run, then true or false.
		/// </summary>
		private bool? m_sealSucceeded;
		private string m_resultHeadline = string.Empty;
		private string m_resultDetail = string.Empty;

		/// <summary>
		/// <paramref name="versioning"/> may be null, in which case the wizard
		/// builds a default one from <paramref name="repoRoot"/> so the view never
		/// has to know anything about how a baseline is made.
		/// </summary>
		public CreateBaselineWizardVM(string repoRoot, string projectName, string projectDirectory,
			string preselectedFolder = null, ProjectVersioningService versioning = null,
			string signerName = null, ICurrentUser user = null)
		{
			m_repoRoot = repoRoot;
			m_projectDirectory = projectDirectory;
			// m_user must be set first, because the default versioning service below is built from
			// it.
			m_user = user ?? CurrentUser.Load();
			m_versioning = versioning ?? new ProjectVersioningService(m_trust.SigningFor(repoRoot, m_user), null, null);

			ProjectName = string.IsNullOrWhiteSpace(projectName) ? "this project" : projectName;
			// May end up blank if the user record has no display name, and a blank name blocks the
			// Sign step when SignNow is set.
			SignerName = signerName ?? m_user.DisplayName;

			// A missing folder, or one outside the repository or equal to its root, gives null,
			// and that starts the wizard in whole-project scope.
			FolderPath = ToRepositoryRelative(repoRoot, preselectedFolder);
			IsWholeProject = FolderPath == null;
		}

		#region Identity

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>The project shown on the Scope step. Read-only by design.</summary>
		public string ProjectName { get; }

		public string ProjectDirectory => m_projectDirectory;

		#endregion

		#region Expose the current step

		public EBaselineWizardStep CurrentStep
		{
			get { return m_currentStep; }
			private set
			{
				if (m_currentStep == value) return;

				m_currentStep = value;

				// Every property that reads CurrentStep is raised here, because bindings cannot
				// see that dependency by themselves.
				OnPropertyChanged(nameof(IsScopeStep));
				OnPropertyChanged(nameof(IsNameStep));
				OnPropertyChanged(nameof(IsContentsStep));
				OnPropertyChanged(nameof(IsSignStep));
				OnPropertyChanged(nameof(IsSealStep));
				OnPropertyChanged(nameof(StepCounter));
				OnPropertyChanged(nameof(StepTitle));
				OnPropertyChanged(nameof(CanGoNext));
				OnPropertyChanged(nameof(ValidationMessage));
				OnPropertyChanged(nameof(CanGoBack));
				OnPropertyChanged(nameof(NextLabel));
				OnPropertyChanged(nameof(CloseLabel));
				OnPropertyChanged(nameof(CurrentStep));
			}
		}

		public bool IsScopeStep => CurrentStep == EBaselineWizardStep.Scope;
		public bool IsNameStep => CurrentStep == EBaselineWizardStep.Name;
		public bool IsContentsStep => CurrentStep == EBaselineWizardStep.Contents;
		public bool IsSignStep => CurrentStep == EBaselineWizardStep.Sign;
		public bool IsSealStep => CurrentStep == EBaselineWizardStep.Seal;

		/// <summary>"Step 2 of 5". 1-based, because nobody counts from zero out loud.</summary>
		public string StepCounter => $"Step {(int)CurrentStep + 1} of {STEP_COUNT}";

		public string StepTitle
		{
			get
			{
				switch (CurrentStep)
				{
					case EBaselineWizardStep.Scope: return "What should this baseline cover?";
					case EBaselineWizardStep.Name: return "Name this baseline";
					case EBaselineWizardStep.Contents: return "What will be sealed";
					case EBaselineWizardStep.Sign: return "Sign this baseline";
					// Covers the Seal step.
					default: return "Baseline sealed";
				}
			}
		}

		#endregion

		#region Scope

		/// <summary>True for "the whole project", false for "a folder the user picks".</summary>
		public bool IsWholeProject
		{
			get { return m_isWholeProject; }
			set
			{
				if (m_isWholeProject == value) return;

				m_isWholeProject = value;

				OnPropertyChanged(nameof(IsFolderScope));
				OnPropertyChanged(nameof(Scope));
				OnPropertyChanged(nameof(ScopeDescription));
				OnPropertyChanged(nameof(CanGoNext));
				OnPropertyChanged(nameof(ValidationMessage));
				OnPropertyChanged(nameof(IsWholeProject));
			}
		}

		/// <summary>The radio-button pair is one value split in two.</summary>
		public bool IsFolderScope
		{
			get { return false == IsWholeProject; }
			set
			{
				IsWholeProject = false == value;
				// Raised again so the radio button re-reads its state even when IsWholeProject did
				// not change and so raised nothing.
				OnPropertyChanged(nameof(IsFolderScope));
			}
		}

		/// <summary>
		/// Repository-relative, "/"-separated, or null.
		/// </summary>
		public string FolderPath
		{
			get { return m_folderPath; }
			set
			{
				// Ordinal comparison; setting null over null returns early without notifying.
				if (string.Equals(m_folderPath, value, StringComparison.Ordinal)) return;

				m_folderPath = value;

				OnPropertyChanged(nameof(HasFolder));
				OnPropertyChanged(nameof(FolderDisplay));
				OnPropertyChanged(nameof(Scope));
				OnPropertyChanged(nameof(ScopeDescription));
				OnPropertyChanged(nameof(CanGoNext));
				OnPropertyChanged(nameof(ValidationMessage));
				OnPropertyChanged(nameof(FolderPath));
			}
		}

		public bool HasFolder => false == string.IsNullOrWhiteSpace(FolderPath);

		public string FolderDisplay => HasFolder ? FolderPath : "No folder chosen yet";
		public string WholeProjectLabel => "The whole project — " + ProjectName;

		/// <summary>
		/// If folder scope is chosen but no folder has been picked, this falls back to whole
		/// project. CanGoNext stops the wizard leaving the Scope step in that state.
		/// </summary>
		public BaselineScope Scope => IsWholeProject || !HasFolder ? BaselineScope.WholeProject : BaselineScope.Folder(FolderPath);

		public string ScopeDescription => Scope.IsWholeProject ? "Whole project — "  + ProjectName : Scope.Description;

		#endregion

		#region Name

		public string Name
		{
			get { return m_name; }
			set
			{
				if (string.Equals(m_name, value, StringComparison.Ordinal)) return;

				m_name = value;

				OnPropertyChanged(nameof(CanGoNext));
				OnPropertyChanged(nameof(ValidationMessage));
				OnPropertyChanged(nameof(Name));
			}
		}

		public string Description
		{
			get { return m_description; }
			set
			{
				if (string.Equals(m_description, value, StringComparison.Ordinal)) return;
				m_description = value;
				OnPropertyChanged(nameof(Description));
			}
		}

		#endregion

		#region Contents

		public IReadOnlyList<string> Files
		{
			get { return m_files; }
			private set
			{
				// Compared with object.Equals, so a new list with the same entries still counts as
				// a change unless its type overrides Equals.
				if (Equals(m_files, value)) return;

				m_files = value;

				OnPropertyChanged(nameof(FileCount));
				OnPropertyChanged(nameof(HasFiles));
				OnPropertyChanged(nameof(CanGoNext));
				OnPropertyChanged(nameof(ValidationMessage));
				OnPropertyChanged(nameof(ContentsSummary));
				OnPropertyChanged(nameof(Files));
			}
		}

		public int FileCount => Files.Count;
		public bool HasFiles => Files.Count > 0;

		public string ContentsSummary
		{
			get
			{
				switch (Files.Count)
				{
					case 0: return "There are no files in this scope, so there is nothing to seal.";
					case 1: return "1 file will be sealed and hashed.";
					default: return $"{Files.Count} files will be sealed and hashed.";
				}
			}
		}

		#endregion

		#region Sign

		public bool SignNow
		{
			get { return m_signNow; }
			set
			{
				if (m_signNow == value) return;

				m_signNow = value;

				OnPropertyChanged(nameof(CanGoNext));
				OnPropertyChanged(nameof(ValidationMessage));
				OnPropertyChanged(nameof(SignNow));
			}
		}

		public string SignerName { get; }

		public string SignerRole => "Author";

		public string SignIntent
		{
			get { return m_signIntent; }
			set
			{
				if (string.Equals(m_signIntent, value, StringComparison.Ordinal)) return;

				m_signIntent = value;
				OnPropertyChanged(nameof(SignIntent));
			}
		}

		/// <summary>The user's signing method, for display. Read-only.</summary>
		public string SigningMethod => SigningTiers.Describe(m_user.Method)+ " — "  + SigningTiers.Label(m_user.Tier);
		public string SigningCaveat => SigningTiers.CaveatFor(m_user.Tier);

		#endregion

		#region Seal

		public BaselineManifest SealedManifest
		{
			get { return m_sealedManifest; }
			private set
			{
				if (m_sealedManifest == value) return;
				m_sealedManifest = value;
				OnPropertyChanged(nameof(SealedManifest));
			}
		}

		public bool? SealSucceeded
		{
			get { return m_sealSucceeded; }
			private set
			{
				if (Equals(m_sealSucceeded, value)) return;
				m_sealSucceeded = value;
				OnPropertyChanged(nameof(SealSucceeded));
			}
		}

		public string ResultHeadline
		{
			get { return m_resultHeadline; }
			private set
			{
				if (string.Equals(m_resultHeadline, value, StringComparison.Ordinal)) return;
				m_resultHeadline = value;
				OnPropertyChanged(nameof(ResultHeadline));
			}
		}

		public string ResultDetail
		{
			get { return m_resultDetail; }
			private set
			{
				if (string.Equals(m_resultDetail, value, StringComparison.Ordinal)) return;
				m_resultDetail = value;
				OnPropertyChanged(nameof(ResultDetail));
			}
		}

		#endregion

		#region Navigation state

		/// <summary>Whether the current step is complete enough to move past.</summary>
		public bool CanGoNext
		{
			get
			{
				switch (CurrentStep)
				{
					// Signing is optional, so the Sign step blocks Next only when SignNow is set
					// and there is no signer name. Seal is terminal and has no Next.
					case EBaselineWizardStep.Scope: return IsWholeProject || HasFolder;
					case EBaselineWizardStep.Name: return false == string.IsNullOrWhiteSpace(Name);
					case EBaselineWizardStep.Contents: return HasFiles;
					case EBaselineWizardStep.Sign: return false == SignNow || false == string.IsNullOrWhiteSpace(SignerName);
					default: return false;
				}
			}
		}

		/// <summary>The sealed step is terminal; going back would suggest the baseline could be un-made.</summary>
		public bool CanGoBack => (CurrentStep != EBaselineWizardStep.Scope) && (CurrentStep != EBaselineWizardStep.Seal);

		public string NextLabel => CurrentStep == EBaselineWizardStep.Sign ? "Seal" : "Next";

		public string CloseLabel => CurrentStep == EBaselineWizardStep.Seal ? "Close" : "Cancel";

		/// <summary>
		/// A plain-language reason the Next button is disabled.
		/// </summary>
		public string ValidationMessage
		{
			get
			{
				// The message is empty whenever Next is enabled, so the view can show it
				// unconditionally.
				if (CanGoNext) return string.Empty;

				switch (CurrentStep)
				{
					case EBaselineWizardStep.Scope: return "Choose a folder, or baseline the whole project.";
					case EBaselineWizardStep.Name: return "Give the baseline a name, for example \"v1.0 — Type Approval\".";
					case EBaselineWizardStep.Contents: return "There is nothing in this scope to seal. Go back and choose a different scope.";
					case EBaselineWizardStep.Sign: return "A signature needs a signer name, and this computer does not report one. "
						+ "Seal without signing and sign later instead.";
					default: return string.Empty;
				}
			}
		}

		#endregion

		#region Behaviour

		/// <summary>
		/// Sets the folder from an absolute path (the kind a folder picker returns).
		/// Returns false, and changes nothing, when the folder is not inside the
		/// repository and so cannot be part of the baseline.
		/// </summary>
		public bool TrySetFolder(string folderFullPath)
		{
			// On failure the method returns before either property is touched, so the current
			// scope stays as it was.
			string relative = ToRepositoryRelative(m_repoRoot, folderFullPath);
			if (relative == null) return false;

			FolderPath = relative;
			IsWholeProject = false;

			return true;
		}

		public void GoNext()
		{
			// Repeats the CanGoNext check, so a call while Next is disabled does nothing.
			if (false == CanGoNext) return;

			switch (CurrentStep)
			{
				case EBaselineWizardStep.Scope:
					CurrentStep = EBaselineWizardStep.Name;
					break;

				case EBaselineWizardStep.Name:
					// Files are listed when leaving Name, once the scope is settled. Going back to
					// Scope and forward again lists them afresh for the new scope.
					RefreshContents();
					CurrentStep = EBaselineWizardStep.Contents;
					break;

				case EBaselineWizardStep.Contents:
					CurrentStep = EBaselineWizardStep.Sign;
					break;

				case EBaselineWizardStep.Sign:
					// Seal runs before the step changes. The Seal step then shows whatever result
					// it set, success or failure, and CanGoBack keeps the user there.
					Seal();
					CurrentStep = EBaselineWizardStep.Seal;
					break;
			}
		}

		public void GoBack()
		{
			if (false == CanGoBack) return;
			// Relies on consecutive step values. CanGoBack excludes Scope, so this never goes
			// below the first step.
			CurrentStep = (EBaselineWizardStep)((int)CurrentStep - 1);
		}

		/// <summary>Rebuilds <see cref="Files"/> from the current scope.</summary>
		public void RefreshContents()
		{
			Files = BaselineFileScanner.Enumerate(m_repoRoot, m_projectDirectory, Scope);
		}

		/// <summary>
		/// Creates and, when <see cref="SignNow"/> is set, signs the baseline.
		///
		/// A failure here is shown rather than thrown: errors are expected UI
		/// results (a duplicate name, nothing to seal), not exceptions, and the
		/// user would rather read a sentence than a stack trace.
		/// </summary>
		public void Seal()
		{
			if (SealedManifest != null) return; // sealing twice would record the same baseline twice

			if (false == HasFiles)
			{
				Fail("There was nothing to seal, so no baseline was created.");
				return;
			}

			try
			{
				// A blank description is sent as null; otherwise it is sent trimmed.
				string description = string.IsNullOrWhiteSpace(Description) ? null : Description.Trim();

				// CanGoNext has already ensured Name is not blank, so the trimmed name is
				// non-empty.
				BaselineManifest manifest = m_versioning.CreateBaseline(m_repoRoot, Name.Trim(),Scope.Token, Files, SignerName, true, description);
				// Recorded before signing, so that if SignBaseline throws, the catch block sees
				// that the baseline exists and reports it as sealed but unsigned.
				SealedManifest = manifest;

				bool signed = false;
				if (SignNow)
				{
					// A first signature is also enrolment, so make sure the user is enrolled.
					m_trust.EnsureEnrolled(m_repoRoot, m_user);

					manifest = m_versioning.SignBaseline(m_repoRoot, manifest.Id, SignerRole, SignerName, SignIntent);
					signed = true;
				}

				// Replaced with the manifest that SignBaseline returned when signing happened;
				// otherwise it is the same object as before.
				SealedManifest = manifest;
				SealSucceeded = true;
				ResultHeadline = "Sealed \"" + manifest.Name + "\".";
				// For example, three files in a folder scope give "3 files sealed and hashed · "
				// plus the scope description, followed by either the signature line or the "Not
				// signed" note.
				ResultDetail = Describe(manifest.Files.Count) + " sealed and hashed · "+ ScopeDescription + "."
					+ (signed ? $"\n\nSigned by {SignerName} as {SignerRole}. {SigningMethod}." : "\n\nNot signed. You can sign it at any time from the Baselines tab.");
			}
			catch (Exception ex)
			{
				// A manifest here means creation succeeded and only enrolment or signing failed.
				if (SealedManifest != null)
				{
					// The baseline exists even though signing did not complete.
					SealSucceeded = true;
					ResultHeadline = "Sealed \"" + SealedManifest.Name + "\".";
					ResultDetail = Describe(SealedManifest.Files.Count) + " sealed and hashed · " + ScopeDescription + "."
						+ "\n\nNot signed: " + ex.Message + " You can sign it at any time from the Baselines tab.";
				}
				else
				{
					Fail(ex.Message);
				}
			}
		}

		private void Fail(string reason)
		{
			// False, as opposed to null, tells the view that Seal ran and no baseline exists.
			SealSucceeded = false;
			ResultHeadline = "No baseline was created.";
			ResultDetail = reason;
		}

		#endregion

		#region Helpers

		private void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			// Every caller passes an explicit nameof, so CallerMemberName only fills in the name
			// when no argument is given.
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		private static string Describe(int fileCount)
		{
			// Zero gives "0 files"; only exactly one uses the singular.
			return fileCount == 1 ? "1 file" : $"{fileCount} files";
		}

		/// <summary>
		/// Converts an absolute path to repository-relative, "/"-separated, or null
		/// when the path is not inside the repository.
		/// </summary>
		private static string ToRepositoryRelative(string repoRoot, string fullPath)
		{
			// A blank root or path gives null, the same as a path outside the repository.
			if (string.IsNullOrWhiteSpace(repoRoot) || string.IsNullOrWhiteSpace(fullPath)) return null;

			try
			{
				// For example, root C:\repo and path C:\repo\docs\spec give "docs\spec", which
				// becomes "docs/spec". C:\other gives "..\other", which is rejected below.
				string relative = Path.GetRelativePath(repoRoot, fullPath);
				// A rooted result means the folder is on another drive or volume.
				if (Path.IsPathRooted(relative)) return null;
				// Trimming removes a trailing separator, so "docs/spec/" and "docs/spec" compare
				// equal in FolderPath.
				relative = relative.Replace('\\', '/').Trim('/');

				if (relative.Length == 0 || relative == ".") return null; // the repository root itself
				// Only a whole ".." segment is rejected; a folder named "..notes" does not start
				// with "../" and is kept.
				if (relative == ".." || relative.StartsWith("../", StringComparison.Ordinal)) return null;

				return relative;
			}
			catch (ArgumentException)
			{
				return null; // "The paths have different root drive or volume names."
			}
		}

		#endregion
	}
}
