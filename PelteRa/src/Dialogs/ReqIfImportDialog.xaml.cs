using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Utilities.DotNet.WPF.Commands;
using Utilities.DotNet.WPF.Controls;
using PelteRa.Services.Configuration;
using Utilities.DotNet.Services;

namespace PelteRa.Dialogs
{
	/// <summary>
	/// The ReqIF import's second step: recaps what the file contains, lets the user choose the output
	/// folder and rename the document's attributes — prefilled from the suggestions and overridable
	/// per row.
	/// </summary>
	public partial class ReqIfImportDialog : DialogBase
	{
		// ------------------------------------------------------------------------------------------
		//	Nested type: ReqIfImportDialogCreator
		// ------------------------------------------------------------------------------------------

		/// <summary>
		/// The <see cref="ReqIfImportDialog"/> creator.
		/// </summary>
		private sealed class ReqIfImportDialogCreator : AutoRegisteredGlobalService<IReqIfImportDialogCreator>, IReqIfImportDialogCreator
		{
			public ReqIfImportChoices ShowDialog(string fileName, int specificationCount, int objectCount, IReadOnlyList<ReqIfImportAttributeRow> attributes, string defaultFolder)
			{
				var dialog = new ReqIfImportDialog(Application.Current.MainWindow, fileName, specificationCount, objectCount, attributes, defaultFolder);
				// The result of ShowDialog is ignored here because GetChoices checks DialogResult
				// itself and returns null unless OK was pressed.
				dialog.ShowDialog();
				return dialog.GetChoices();
			}
		}
		// ------------------------------------------------------------------------------------------
		//	Constructor
		// ------------------------------------------------------------------------------------------

		internal ReqIfImportDialog(
			Window owner,
			string fileName,
			int specificationCount,
			int objectCount,
			IReadOnlyList<ReqIfImportAttributeRow> attributes,
			string defaultFolder) : base(owner)
		{
			SummaryText = $"{fileName}: {specificationCount} specification(s), {objectCount} object(s).";
			OutputFolder = defaultFolder;
			// Each row starts with its source name as the new name, so an untouched row means no
			// rename.
			Rows = attributes.Select(a => new ReqIfImportRow(a)).ToList();
			AutofillCommand = new DelegateCommand(() =>
			{
				foreach ( var row in Rows )
				{
					// Autofill overwrites every row, including names the user has already edited.
					row.NewName = row.SuggestedName;
				}
			});

			InitializeComponent();
			DataContext = this;
		}

		/// <summary>
		/// The confirmed choices — non-null only on OK. Unchanged rows produce no rename.
		/// </summary>
		internal ReqIfImportChoices GetChoices()
		{
			if ( DialogResult != true )
				return null;

			// The keys ignore case, so two source names that differ only in case map to a single
			// rename, and the later row wins.
			var renames = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
			foreach ( var row in Rows )
			{
				// Trim throws if NewName was set to null.
				var newName = row.NewName.Trim();
				// An empty name or one equal to the source name (compared with case) produces no
				// rename.
				if ( newName.Length > 0 && newName != row.SourceName )
				{
					renames[row.SourceName] = newName;
				}
			}
			// Leading and trailing slashes of either kind are removed, so "/out/" becomes "out".
			return new ReqIfImportChoices(OutputFolder.Trim().Trim('/', '\\'), renames);
		}
		#region XAML Bound Properties

		/// <summary>
		/// What the file contains — one-line recap.
		/// </summary>
		public string SummaryText { get; }

		public string OutputFolder { get; set; }

		public IReadOnlyList<ReqIfImportRow> Rows { get; }

		public ICommand AutofillCommand { get; }
		#endregion
	}
}
