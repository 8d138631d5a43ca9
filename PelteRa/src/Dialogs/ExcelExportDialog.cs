using PelteRa.ViewModels.Export;
using PropertyChanged;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Utilities.DotNet.Services;
using Utilities.DotNet.WPF.Controls;

namespace PelteRa.Dialogs
{
	/// <summary>
	/// Confirmation dialog for exporting several structured documents to an Excel
	/// workbook. Lists the documents that will become worksheets
	/// and lets the user pick, for each source document, which of its views is exported;
	/// no file is written until the user confirms with OK.
	/// </summary>
	[AddINotifyPropertyChangedInterface]
	public partial class ExcelExportDialog : DialogBase, IExcelExportDialog
	{
		/// <summary>
		/// One confirmable document row: the source document (read-only identity) plus
		/// the chosen view, bound to the dialog.
		/// </summary>
		public sealed class RowVM
		{
			/// <summary>
			/// The source document this row belongs to.
			/// </summary>
			public ExcelExportDocumentRow Source { get; }

			/// <summary>
			/// Display name of the source document.
			/// </summary>
			public string DocumentName => Source.DocumentName;

			/// <summary>
			/// Names of the source document's views, in order.
			/// </summary>
			public IReadOnlyList<string> ViewNames => Source.ViewNames;

			/// <summary>
			/// The view currently selected for export.
			/// </summary>
			public string SelectedViewName { get; set; }

			/// <summary>
			/// Initializes a new instance of the <see cref="RowVM"/> class.
			/// </summary>
			public RowVM(ExcelExportDocumentRow source)
			{
				Source = source;
				// Copies the initial choice so edits stay on the row model and the source record
				// keeps its original view until the result is read.
				SelectedViewName = source.SelectedViewName;
			}
		}

		/// <summary>
		/// The confirmable document rows.
		/// </summary>
		public ObservableCollection<RowVM> Rows { get; }

		/// <summary>
		/// Builds new records with the chosen view each time it is read; the source rows handed in
		/// are never modified.
		/// </summary>
		IReadOnlyList<ExcelExportDocumentRow> IExcelExportDialog.Rows =>
			Rows.Select(r => r.Source with { SelectedViewName = r.SelectedViewName }).ToList();

		/// <summary>
		/// Created without an owner, unlike the other dialogs, which are owned by the main window.
		/// </summary>
		private ExcelExportDialog(IReadOnlyList<ExcelExportDocumentRow> rows) : base(null)
		{
			InitializeComponent();

			// Rows are created after InitializeComponent but before DataContext is set, so the
			// bindings see the full list when it is attached.
			Rows = new ObservableCollection<RowVM>(rows.Select(r => new RowVM(r)));
			DataContext = this;
		}
		/// <summary>
		/// Creator of the Excel export dialog.
		/// </summary>
		private sealed class ExcelExportDialogCreator : AutoRegisteredGlobalService<IExcelExportDialogCreator>, IExcelExportDialogCreator
		{
			/// <inheritdoc />
			public IExcelExportDialog CreateDialog(IReadOnlyList<ExcelExportDocumentRow> rows) => new ExcelExportDialog(rows);
		}
	}
}
