using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Xml.Linq;
using Microsoft.Win32;
using PelteRa.Interop.Excel;
using PelteRa.Interop.ReqIF;
using PelteRa.Models.Projects;
using PelteRa.Models.UserSettings.Workspace;
using PelteRa.Services.Configuration;
using PelteRa.Services.Git;
using PelteRa.ViewModels;
using PelteRa.ViewModels.Dialogs.Import;
using PelteRa.ViewModels.Services.Documents;
using PelteRa.ViewModels.Services.AI;
using PelteRa.ViewModels.Services.Governance;
using PelteRa.ViewModels.Services.Identity;
using PelteRa.ViewModels.Services.Intelligence;
using PelteRa.ViewModels.Services.Settings;
using Utilities.DotNet.Services;

namespace PelteRa.Views
{
	#region Class MainWindow

	/// <summary>
	/// The main window: the application menu, the docking area with the documents and tool panes of
	/// its <see cref="WorkspaceVM"/>, and the status bar. The window's place and size are restored by
	/// the application before it is shown; which tool panes are shown is restored here, and both are
	/// saved when the window closes.
	/// </summary>
	public partial class MainWindow : Window
	{
		#region Properties

		public WorkspaceVM ViewModel { get; }

		#endregion

		#region Constructors

		public MainWindow()
		{
			ViewModel = new WorkspaceVM();
			// The governance seam asks the host where the records are kept and whether governance is on.
			GovernanceGate.RepoRootProvider = () => ViewModel.RecordsRepositoryRoot;
			GovernanceGate.EnabledProvider = () => ViewModel.FeatureManager.IsGovernanceEnabled;
			// Set before the XAML loads, so its bindings resolve against the workspace at once.
			DataContext = ViewModel;
			InitializeComponent();

			RestoreDockLayout();
		}

		#endregion

		#region Methods

		#region Layout

		private const string LAYOUT_ELEMENT_NAME = "Layout";
		private const string PANE_ELEMENT_NAME = "Pane";
		private const string CONTENT_ID_ATTRNAME = "ContentId";
		private const string IS_VISIBLE_ATTRNAME = "IsVisible";

		/// <summary>
		/// Shows the tool panes that were shown when the window last closed. Without a saved layout
		/// (or with one that cannot be read) the panes keep the workspace's defaults.
		/// </summary>
		private void RestoreDockLayout()
		{
			try
			{
				string layoutXml = ServiceProvider.GetGlobalService<IDockLayoutUserSettingsManager>().LoadLayoutXml();
				if (string.IsNullOrEmpty(layoutXml))
					return;

				foreach (XElement pane in XElement.Parse(layoutXml).Elements(PANE_ELEMENT_NAME))
				{
					var tool = ViewModel.Tools.FirstOrDefault(t => t.ContentId == (string)pane.Attribute(CONTENT_ID_ATTRNAME));
					if (tool != null && (bool?)pane.Attribute(IS_VISIBLE_ATTRNAME) is bool isVisible)
						tool.IsVisible = isVisible;
				}
			}
			catch (Exception)
			{
				// A corrupted layout never stops the window from opening.
			}
		}

		/// <summary>
		/// Saves the window's place and size and which tool panes are shown.
		/// </summary>
		private void SaveLayout()
		{
			try
			{
				ServiceProvider.GetGlobalService<IWorkspaceUserSettingsManager>().SaveWorkspaceLayout(this);

				var layout = new XElement(LAYOUT_ELEMENT_NAME, ViewModel.Tools.Select(tool => new XElement(PANE_ELEMENT_NAME,
					new XAttribute(CONTENT_ID_ATTRNAME, tool.ContentId),
					new XAttribute(IS_VISIBLE_ATTRNAME, tool.IsVisible))));
				ServiceProvider.GetGlobalService<IDockLayoutUserSettingsManager>().SaveLayoutXml(layout.ToString());
			}
			catch (Exception)
			{
				// Failing to save the layout must not keep the application from closing.
			}
		}

		#endregion

		#region Events Handling

		private void OnClosing(object sender, CancelEventArgs e)
		{
			// Closing the project asks about unsaved documents; keeping one open keeps the window open.
			if (!ViewModel.TryCloseProject())
			{
				e.Cancel = true;
				return;
			}

			SaveLayout();
		}

		private void OnClosed(object sender, EventArgs e)
		{
			ViewModel.Dispose();
		}

		private void OnToolPaneFilter(object sender, FilterEventArgs e)
		{
			e.Accepted = e.Item is ToolPaneVM { IsVisible: true };
		}

		private void OnExit(object sender, RoutedEventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Makes a working copy of a project kept on a team server and opens the project in it.
		/// </summary>
		private void OnOpenFromServer(object sender, RoutedEventArgs e)
		{
			OpenFromServerChoices choices = ServiceProvider.GetGlobalService<IOpenFromServerDialogCreator>().ShowDialog();
			if (choices == null)
				return;

			try
			{
				string workingCopy = new GitRemoteService().CloneRepository(choices.Url, choices.DestinationFolder,
					new GitCredentialService().ForUrl(choices.Url));
				string projectFile = Directory.EnumerateFiles(workingCopy, "*" + IProject.FILE_EXTENSION, SearchOption.AllDirectories).FirstOrDefault();
				if (projectFile == null)
				{
					MessageBox.Show(this, $"The working copy in '{workingCopy}' holds no project.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
					return;
				}

				ViewModel.OpenFile(projectFile, true);
			}
			catch (Exception exception)
			{
				MessageBox.Show(this, "The project could not be copied from the server:\n\n" + exception.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// Makes a structured document in the project from a worksheet of an Excel workbook or a CSV
		/// file, with the columns, names and types chosen in the import dialog.
		/// </summary>
		private void OnImportExcel(object sender, RoutedEventArgs e)
		{
			if (GetOpenProject() is not { } project)
				return;

			var fileDialog = new OpenFileDialog { Title = "Import Excel", Filter = "Excel workbooks and CSV files|*.xlsx;*.csv|All files|*.*" };
			if (fileDialog.ShowDialog(this) != true)
				return;

			string path = fileDialog.FileName;
			try
			{
				var creator = ServiceProvider.GetGlobalService<IExcelImportDialogCreator>();
				IExcelImportDialog importDialog = string.Equals(Path.GetExtension(path), ".csv", StringComparison.OrdinalIgnoreCase)
					? creator.CreateDialog(Path.GetFileName(path), encoding => CsvTabularSource.ReadText(path, encoding), CsvTabularSource.DetectEncoding(path))
					: creator.CreateDialog(Path.GetFileName(path), ExcelWorkbookReader.ReadSheets(path));
				if (importDialog.ShowDialog() != true)
					return;

				ExcelImportChoices choices = importDialog.Choices;
				var sheetRows = choices.FirstRowIsHeader
					? choices.Worksheet.Rows
					: choices.Worksheet.Rows.Prepend(choices.Worksheet.Headers);
				var rows = sheetRows.Select(row => (IReadOnlyList<string>)choices.ColumnIndices
					.Select(index => index < row.Count ? row[index] : string.Empty).ToList()).ToList();
				var columns = choices.Columns.Select(column => new TableStrDocBuilder.ColumnSpec(column.Name, column.Type.ToString(), column.Choices)).ToList();

				string status;
				using (ViewModel.SuspendAutoRefresh())
				{
					status = new TableStrDocBuilder(project).BuildOntoDefaultType(Path.GetFileNameWithoutExtension(path), columns, rows, choices.NumberFormat);
				}
				ViewModel.RefreshFolderSubtree(project);
				ViewModel.SetStatusInfo(status);
			}
			catch (Exception exception)
			{
				MessageBox.Show(this, "The file could not be imported:\n\n" + exception.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// Makes a structured document in the project from each specification of a ReqIF file, in
		/// the folder and with the attribute names chosen in the import dialog.
		/// </summary>
		private void OnImportReqIf(object sender, RoutedEventArgs e)
		{
			if (GetOpenProject() is not { } project)
				return;

			var fileDialog = new OpenFileDialog { Title = "Import ReqIF", Filter = "ReqIF files|*.reqif|All files|*.*" };
			if (fileDialog.ShowDialog(this) != true)
				return;

			string path = fileDialog.FileName;
			try
			{
				ReqIfDocument reqif = ReqIfReader.Read(path);
				// One row per attribute name, whichever spec types share it; the importer renames by name.
				var attributes = reqif.SpecTypes.SelectMany(type => type.Attributes)
					.GroupBy(attribute => attribute.LongName ?? attribute.Identifier, StringComparer.OrdinalIgnoreCase)
					.Select(group => new ReqIfImportAttributeRow(group.Key, group.First().Kind.ToString(), ReqIfAttributeAutoRename.Suggest(group.Key)))
					.ToList();
				ReqIfImportChoices choices = ServiceProvider.GetGlobalService<IReqIfImportDialogCreator>().ShowDialog(
					Path.GetFileName(path), reqif.Specifications.Count, reqif.SpecObjects.Count, attributes, Path.GetFileNameWithoutExtension(path));
				if (choices == null)
					return;

				// The output folder is found or made below the project, one path segment at a time.
				IProjectItemContainer folder = project;
				foreach (string part in choices.OutputFolder.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries))
				{
					folder = folder.Items.OfType<IFolder>().FirstOrDefault(f => string.Equals(f.Name, part, StringComparison.OrdinalIgnoreCase))
						?? folder.CreateFolder(part);
				}

				ReqIfImportResult result;
				using (ViewModel.SuspendAutoRefresh())
				{
					result = ReqIfImporter.Import(reqif, folder, new ReqIfImportOptions { AttributeRenames = choices.AttributeRenames });
				}
				ViewModel.RefreshFolderSubtree(project);
				MessageBox.Show(this, $"{result.Documents.Count} document(s) imported." +
					(result.Notes.Count > 0 ? "\n\n" + string.Join("\n", result.Notes) : string.Empty),
					Title, MessageBoxButton.OK, MessageBoxImage.Information);
			}
			catch (Exception exception)
			{
				MessageBox.Show(this, "The ReqIF file could not be imported:\n\n" + exception.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		private void OnPendingSignatures(object sender, RoutedEventArgs e)
		{
			if (GetRepositoryRoot() is string repoRoot)
				ServiceProvider.GetGlobalService<IPendingSignaturesDialogService>().ShowPendingSignatures(repoRoot);
		}

		private void OnVerifyBaselines(object sender, RoutedEventArgs e)
		{
			if (GetRepositoryRoot() == null) return;
			(int verified, int failed) = ViewModel.VersionsTool.Baselines.VerifyAllSeals();
			MessageBox.Show(this, $"{verified} baseline seal(s) intact, {failed} broken.", Title, MessageBoxButton.OK,
				failed > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
		}

		private async void OnExportEvidencePack(object sender, RoutedEventArgs e)
		{
			// Every baseline of the project, not only the one selected in the Baselines pane.
			if (GetRepositoryRoot() != null)
				await ViewModel.ExportEvidencePackAsync(null, "all baselines");
		}

		private void OnPolicyEditor(object sender, RoutedEventArgs e)
		{
			if (GetRepositoryRoot() is string repoRoot)
				ServiceProvider.GetGlobalService<IPolicyEditorDialogService>().ShowPolicyEditor(repoRoot);
		}

		private void OnPolicyWaivers(object sender, RoutedEventArgs e)
		{
			if (GetRepositoryRoot() is string repoRoot)
				ServiceProvider.GetGlobalService<IWaiverDialogService>().ShowWaivers(repoRoot);
		}

		private void OnIntelligence(object sender, RoutedEventArgs e)
		{
			if (GetOpenProject() is { } project)
				ServiceProvider.GetGlobalService<IIntelligenceDialogService>().Show(project);
		}

		private void OnAIAssistant(object sender, RoutedEventArgs e)
		{
			ServiceProvider.GetGlobalService<IAIAssistantDialogService>().ShowAIAssistant();
		}

		private void OnSettings(object sender, RoutedEventArgs e)
		{
			ServiceProvider.GetGlobalService<ISettingsDialogService>().ShowSettings();
		}

		private void OnSigningIdentity(object sender, RoutedEventArgs e)
		{
			ServiceProvider.GetGlobalService<ISigningIdentityDialogService>().ShowSigningIdentity();
		}

		private void OnAbout(object sender, RoutedEventArgs e)
		{
			new AboutDialog { Owner = this }.ShowDialog();
		}

		#endregion

		/// <summary>
		/// The open project; null, after telling the user, when none is open.
		/// </summary>
		private IProject GetOpenProject()
		{
			if (ViewModel.CurrentProject == null)
				MessageBox.Show(this, "Open a project first.", Title, MessageBoxButton.OK, MessageBoxImage.Information);

			return ViewModel.CurrentProject;
		}

		/// <summary>
		/// The root of the Git repository holding the open project; null, after telling the user,
		/// when no project is open or it is not under version control.
		/// </summary>
		private string GetRepositoryRoot()
		{
			string repoRoot = ViewModel.CurrentProject is { } project
				? new GitService().DiscoverRepositoryRoot(project.ContainerFullPath)
				: null;
			if (repoRoot == null)
				MessageBox.Show(this, "Open a project that is under version control first.", Title, MessageBoxButton.OK, MessageBoxImage.Information);

			return repoRoot;
		}

		#endregion
	}

	#endregion

	#region Class ActiveDocumentConverter

	/// <summary>
	/// Lets the docking manager's active content reach the workspace's selected document only when it
	/// is a document: activating a tool pane leaves the selected document as it is.
	/// </summary>
	internal sealed class ActiveDocumentConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value;

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
			=> value is DocumentPaneVM ? value : Binding.DoNothing;
	}

	#endregion
}
