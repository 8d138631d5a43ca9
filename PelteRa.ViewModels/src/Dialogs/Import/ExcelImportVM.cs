using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using PelteRa.Assessment.Core.Documents;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Interop.Excel;
using PelteRa.Services.Configuration;
using PelteRa.ViewModels.Services.Documents;
using Utilities.DotNet.Observables;

namespace PelteRa.ViewModels.Dialogs.Import {
	/// <summary>
	/// View model for importing an Excel worksheet or delimited text table: which worksheet to read, whether its first row holds headers, and which
	/// columns to import—as what attribute type and under what name—before the import proceeds. A preview of the first rows is presented.
	/// </summary>
	public sealed class ExcelImportVM : ObservableObject {
		/// <summary>
		/// Placeholder worksheet used while no delimited text has been read, or when it cannot be read.
		/// </summary>
		private static readonly ExcelSheet EMPTY_SHEET = new ExcelSheet (string.Empty, new ExcelCell[] { ExcelCell.Empty }, Array.Empty<IReadOnlyList<ExcelCell>> ());

		/// <summary>
		/// The maximum number of data rows (rows after the first row when it is a header row; otherwise the first row is a data row)
		/// presented in the import preview.
		/// </summary>
		public const int MAX_PREVIEW_ROWS = 20;

		/// <summary>
		/// The first row of the selected worksheet.
		/// </summary>
		private IReadOnlyList<ExcelCell> m_firstRow;

		/// <summary>
		/// All rows of the selected Excel worksheet.
		/// </summary>
		private IReadOnlyList<IReadOnlyList<ExcelCell>> m_allRows;

		/// <summary>
		/// The worksheet currently being imported. Never <c>null</c>; the first worksheet of the workbook by default.
		/// </summary>
		private ExcelSheet m_selectedWorksheet;

		/// <summary>
		/// Whether the first row of the worksheet should be treated as a header row.
		/// </summary>
		private bool m_firstRowIsHeader;

		/// <summary>
		/// Obtains the raw text of a delimited‑text file's table using a given text encoding (delimited‑text imports only; <c>null</c> for an Excel workbook).
		/// </summary>
		private readonly Func<System.Text.Encoding, string> m_readText;

		/// <summary>
		/// The delimiter used to split rows and cells when <see cref="IsDelimitedText"/> is <c>true</c>.
		/// </summary>
		private char m_delimiter;
		/// <summary>
		/// The text encoding name chosen from the encodings on offer; empty for an Excel workbook,
		/// so the encoding setter is never used there.
		/// </summary>
		private string m_encoding = string.Empty;

		/// <summary>
		/// The decimal separator assumed for the numbers in the table.
		/// </summary>
		private char m_decimalSeparator = '.';

		/// <summary>
		/// Gets the name of the file (possibly empty) being imported.
		/// </summary>
		public string FileName { get; }

		/// <summary>
		/// Gets or sets whether the first row of the selected worksheet is a header row. Changing this re‑analyses all rows afresh.
		/// </summary>
		public bool FirstRowIsHeader {
			get => m_firstRowIsHeader;
			set {
				if (m_firstRowIsHeader != value) {
					m_firstRowIsHeader = value;
					// TotalRowCount depends only on the flag, so it is raised before re-analysing;
					// Analyse raises it again with the preview.
					OnPropertyChanged (nameof (TotalRowCount));
					OnPropertyChanged (nameof (PreviewSummary));
					OnPropertyChanged (nameof (FirstRowIsHeader));
					Analyse ();
				}
			}
		}

		/// <summary>
		/// Gets the worksheets of the Excel workbook being imported, in tab order. Empty for a delimited‑text import.
		/// </summary>
		public IReadOnlyList<ExcelSheet> Worksheets { get; }

		/// <summary>
		/// Gets or sets the worksheet currently being imported. Switching between the workbook's worksheets re‑analyses its rows afresh, deciding afresh whether its
		/// first row is the header.
		/// </summary>
		public ExcelSheet SelectedWorksheet {
			get => m_selectedWorksheet;
			set {
				// A null value leaves the current worksheet in place, so SelectedWorksheet is
				// never null.
				if (Equals (m_selectedWorksheet, value)) {
					return;
				}
				if (value is null || ReferenceEquals (m_selectedWorksheet, value)) {
					return;
				}
				m_selectedWorksheet = value;
				OnPropertyChanged (nameof (SelectedWorksheet));
				LoadWorksheet ();
			}
		}

		/// <summary>
		/// Gets whether more than one worksheet is being offered, so a choice between them is worth presenting.
		/// </summary>
		public bool HasMultipleWorksheets => Worksheets.Count > 1;

		// ---- Delimited‑text import --------------------------------------------------------------------------

		/// <summary>
		/// Gets whether the source is delimited text (CSV/TSV…) rather than an Excel workbook. A delimited-text table is a single unnamed worksheet with no alternative
		/// worksheets, so the sheet choice is hidden.
		/// </summary>
		public bool IsDelimitedText => m_readText is not null;

		/// <summary>
		/// Gets the column delimiters that may be assumed (only meaningful for delimited text).
		/// </summary>
		public IReadOnlyList<char> Delimiters => CsvCodec.CANDIDATE_DELIMITERS;

		/// <summary>
		/// Gets the text encodings that may be assumed (only meaningful for delimited text).
		/// </summary>
		public IReadOnlyList<string> Encodings => CsvTabularSource.CANDIDATE_ENCODINGS;

		/// <summary>
		/// Gets or sets the selected delimiter (only meaningful for delimited text; otherwise it stays as it is), applying it at once without re‑detecting the delimiter
		/// or the decimal separator.
		/// </summary>
		public char SelectedDelimiter {
			get => m_delimiter;
			set {
				if (m_delimiter == value) {
					return;
				}
				// For an Excel workbook the delimiter is ignored; setting it neither stores it nor
				// re-parses.
				if (m_readText is null || m_delimiter == value) {
					return;
				}
				m_delimiter = value;
				OnPropertyChanged (nameof (SelectedDelimiter));
				ReloadDelimitedText ();
			}
		}

		/// <summary>
		/// Gets or sets the selected text encoding (only meaningful for delimited text; otherwise it stays as it is), re‑reading the text and re‑parsing at once, re‑detecting
		/// the delimiter and the decimal separator.
		/// </summary>
		public string SelectedEncoding {
			get => m_encoding;
			set {
				if (string.Equals (m_encoding, value, StringComparison.Ordinal)) {
					return;
				}
				// Null or empty encoding names are ignored so that EncodingFor always receives a
				// candidate name.
				if (m_readText is null || string.IsNullOrEmpty (value) || m_encoding == value) {
					return;
				}
				m_encoding = value;
				OnPropertyChanged (nameof (SelectedEncoding));
				ReloadDelimitedText (redetectDelimiter: true);
			}
		}

		// ---- The decimal separator ---------------------------------------------------------------------------

		/// <summary>
		/// Gets the decimal separators that may be assumed, for every kind of table—Excel workbooks too.
		/// </summary>
		public IReadOnlyList<char> DecimalSeparators => TabularNumberFormat.SEPARATORS;

		/// <summary>
		/// Gets or sets the decimal separator assumed for the table's numbers. Applied at once by re‑analysing the rows.
		/// </summary>
		public char SelectedDecimalSeparator {
			get => m_decimalSeparator;
			set {
				if (m_decimalSeparator == value) {
					return;
				}

				m_decimalSeparator = value;
				OnPropertyChanged (nameof (NumberFormat));
				OnPropertyChanged (nameof (SelectedDecimalSeparator));
				Analyse ();
			}
		}

		/// <summary>
		/// Gets the number format of the numbers being imported, which uses the selected decimal separator.
		/// </summary>
		public IFormatProvider NumberFormat => TabularNumberFormat.For (m_decimalSeparator);

		/// <summary>
		/// The error reported while reading the delimited‑text file, or the empty string when there is none.
		/// </summary>
		private string m_delimitedTextError = string.Empty;

		/// <summary>
		/// Gets the error reported while reading the delimited‑text file, or the empty string when there is none.
		/// </summary>
		public string DelimitedTextError {
			get => m_delimitedTextError;
			private set {
				if (string.Equals (m_delimitedTextError, value, StringComparison.Ordinal)) {
					return;
				}

				m_delimitedTextError = value;
				OnPropertyChanged (nameof (HasDelimitedTextError));
				OnPropertyChanged (nameof (DelimitedTextError));
			}
		}

		/// <summary>
		/// Gets whether reading the delimited‑text file failed.
		/// </summary>
		public bool HasDelimitedTextError => DelimitedTextError.Length > 0;

		/// <summary>
		/// Gets the columns of the worksheet. There is one entry per column in the worksheet and any row, headers included.
		/// </summary>
		public IReadOnlyList<ExcelImportColumnVM> Columns {
			get => m_columns;
			private set {
				if (Equals (m_columns, value)) {
					return;
				}
				m_columns = value;
				// Re-assembling the columns changes the enabled state of completing the import.
				OnPropertyChanged (nameof (CanImport));
				OnPropertyChanged (nameof (Columns));
			}
		}
		private IReadOnlyList<ExcelImportColumnVM> m_columns = Array.Empty<ExcelImportColumnVM> ();

		/// <summary>
		/// Gets the rows of the worksheet to preview (at most <see cref="MAX_PREVIEW_ROWS"/>, excluding the leading header row when the first row of the worksheet is a header
		/// row). One entry per previewed row, in worksheet order, holding one cell per column in column order.
		/// </summary>
		public IReadOnlyList<IReadOnlyList<ExcelImportCellVM>> PreviewRows {
			get => m_previewRows;
			private set {
				if (Equals (m_previewRows, value)) {
					return;
				}
				m_previewRows = value;
				OnPropertyChanged (nameof (PreviewSummary));
				OnPropertyChanged (nameof (PreviewRows));
			}
		}
		private IReadOnlyList<IReadOnlyList<ExcelImportCellVM>> m_previewRows = Array.Empty<IReadOnlyList<ExcelImportCellVM>> ();

		/// <summary>
		/// Gets how many data rows the worksheet holds in total, excluding the first row when it is a header row.
		/// </summary>
		public int TotalRowCount => m_allRows.Count - (FirstRowIsHeader ? 1 : 0);

		/// <summary>
		/// Gets a description of the rows presented in the preview when some of them are not, empty otherwise.
		/// </summary>
		public string PreviewSummary {
			get {
				// No summary when the whole data set fits in the preview, e.g. 12 data rows with
				// 20 allowed; with 50 it reads "first 20 of 50".
				if (TotalRowCount <= PreviewRows.Count) {
					return string.Empty;
				}
				return $"Previewing the first {PreviewRows.Count} of {TotalRowCount} rows.";
			}
		}

		/// <summary>
		/// Gets whether the worksheet's data can be imported: at least one column is imported and none of the imported columns has a problem.
		/// </summary>
		public bool CanImport => Columns.Any (c => c.IsImported) && !Columns.Any (c => c.IsImported && c.HasErrors);

		/// <summary>
		/// Gets the choices made: which columns to import, under what name and attribute type, whether the first row is a header row, which
		/// worksheet to read, and which decimal separator the numbers assume.
		/// </summary>
		public ExcelImportChoices GetChoices ()
			=> new (
				Columns
					.Where (c => c.IsImported)
					.Select (c => new ExcelImportColumnChoice (c.Index, c.Name, c.AttributeType, c.Choices))
					.ToList (),
				FirstRowIsHeader,
				SelectedWorksheet,
				// The decimal separator the numbers assume is meaningful whatever the source, an Excel workbook's too.
				SelectedDecimalSeparator);

		/// <summary>
		/// Initializes the view model for importing the worksheet of an Excel file.
		/// </summary>
		/// <param name="fileName">The name of the file (possibly empty) being imported.</param>
		/// <param name="firstRow">The first row of the worksheet.</param>
		/// <param name="remainingRows">All rows of the worksheet after the first one.</param>
		public ExcelImportVM (string fileName, IReadOnlyList<ExcelCell> firstRow, IReadOnlyList<IReadOnlyList<ExcelCell>> remainingRows)
			: this (fileName, new ExcelSheet[] { new ("Sheet1", firstRow, remainingRows) }) {
		}

		/// <summary>
		/// Initializes the view model for importing the worksheet of an Excel workbook.
		/// </summary>
		/// <param name="fileName">The name of the file (possibly empty) being imported.</param>
		/// <param name="worksheets">The workbook's worksheets, in tab order, and at least one. The first is selected, so a workbook is imported from its first worksheet until
		/// another is chosen.</param>
		public ExcelImportVM (string fileName, IReadOnlyList<ExcelSheet> worksheets) {
			if (worksheets.Count == 0) {
				throw new ArgumentException ("The workbook has no worksheets.", nameof (worksheets));
			}

			FileName = fileName;
			Worksheets = worksheets;
			// Non-empty, as checked above, so the first worksheet can be selected and analysed immediately.
			m_delimiter = ',';
			// A comma is kept even for a workbook, where the delimiter is never used.
			m_selectedWorksheet = worksheets[0];
			Columns = Array.Empty<ExcelImportColumnVM> ();
			PreviewRows = Array.Empty<IReadOnlyList<ExcelImportCellVM>> ();
			m_firstRow = Array.Empty<ExcelCell> ();
			m_allRows = Array.Empty<IReadOnlyList<ExcelCell>> ();
			// Loading here builds the columns and preview before the dialog is shown.
			LoadWorksheet ();
		}

		/// <summary>
		/// Initializes the view model for importing the table of a delimited‑text file (CSV, TSV…) as a single worksheet. No worksheets to choose between are offered.
		/// </summary>
		/// <param name="fileName">The name of the file being imported.</param>
		/// <param name="readText">Obtains the raw text of the file using a given text encoding, from which the rows are read.</param>
		/// <param name="detectedEncoding">An initial guess for the text encoding of the file obtained by <paramref name="readText"/>, defaulting to the first
		/// of <see cref="Encodings"/>.</param>
		public ExcelImportVM (string fileName, Func<System.Text.Encoding, string> readText, string detectedEncoding = null) {
			FileName = fileName;
			m_readText = readText ?? throw new ArgumentNullException (nameof (readText));
			m_encoding = detectedEncoding ?? CsvTabularSource.CANDIDATE_ENCODINGS[0];
			// A comma until the delimiter is detected from the file's text.
			m_delimiter = ',';
			Worksheets = Array.Empty<ExcelSheet> ();
			Columns = Array.Empty<ExcelImportColumnVM> ();
			PreviewRows = Array.Empty<IReadOnlyList<ExcelImportCellVM>> ();
			m_firstRow = Array.Empty<ExcelCell> ();
			m_allRows = Array.Empty<IReadOnlyList<ExcelCell>> ();
			m_selectedWorksheet = EMPTY_SHEET;
			// Reading happens in the constructor, so a failing read leaves the error set and the
			// empty sheet rather than throwing.
			ReloadDelimitedText (redetectDelimiter: true);
		}

		/// <summary>
		/// Re-reads the text with the encoding chosen, parses it with the delimiter chosen—re-detected from the new reading when <paramref name="redetectDelimiter"/> is set,
		/// along with the decimal separator—and re-loads the worksheet (delimited text only).
		/// </summary>
		private void ReloadDelimitedText (bool redetectDelimiter = false) {
			if (m_readText is null) {
				return;
			}

			try {
				// The encoding name is turned into an Encoding on each reading, and the text is
				// read afresh each time rather than cached.
				var csv = m_readText (CsvTabularSource.EncodingFor (m_encoding));
				if (redetectDelimiter) {
					// Detecting overwrites the user's delimiter choice, so a change of encoding
					// resets it.
					m_delimiter = CsvCodec.DetectDelimiter (csv);
					OnPropertyChanged (nameof (SelectedDelimiter));
				}

				// The selected worksheet is replaced wholesale by each reading; for delimited text
				// it is never one of Worksheets, which stays empty.
				m_selectedWorksheet = CsvTabularSource.ReadSheet (FileName, csv, m_delimiter);
				// When the delimiter is re-detected, the decimal separator is re-detected along with it.
				if (redetectDelimiter) {
					// Detection sees every cell of the body, but not the header cells.
					m_decimalSeparator = TabularNumberFormat.Detect (m_selectedWorksheet.RowCells.SelectMany (row => row).Select (c => c.Text));
					OnPropertyChanged (nameof (SelectedDecimalSeparator));
				}
				SetDelimitedTextError (string.Empty);
				LoadWorksheet ();
			} catch (Exception ex) when (ex is ExcelImportException or System.IO.IOException or UnauthorizedAccessException or System.Text.DecoderFallbackException) {
				m_selectedWorksheet = EMPTY_SHEET;
				SetDelimitedTextError (ex.Message);
				LoadWorksheet ();
			}
		}

		/// <summary>
		/// Sets the error reported while reading the delimited‑text file.
		/// </summary>
		private void SetDelimitedTextError (string message) {
			if (DelimitedTextError == message) {
				return;
			}
			DelimitedTextError = message;
			OnPropertyChanged (nameof (DelimitedTextError));
			OnPropertyChanged (nameof (HasDelimitedTextError));
		}

		/// <summary>
		/// Loads the selected worksheet and analyses its rows afresh, deciding afresh whether its first row is the header.
		/// </summary>
		private void LoadWorksheet () {
			m_firstRow = m_selectedWorksheet.HeaderCells;
			m_allRows = new[] { m_selectedWorksheet.HeaderCells }.Concat (m_selectedWorksheet.RowCells).ToList ();

			// The column count is the widest row, header included; the list is never empty because
			// the header row is always in it, so Max does not throw.
			var width = m_allRows.Max (r => r.Count);
			// Header detection runs on each load, so a choice made for the previous worksheet or
			// reading is overwritten without raising FirstRowIsHeader until the end of the method.
			m_firstRowIsHeader = ExcelHeaderAnalysis.LooksLikeHeaderRow (m_firstRow.Select (c => c.Text).ToList ());

			// The columns are built afresh: the previous ones no longer apply to the newly loaded worksheet, so they are detached.
			foreach (var column in Columns) {
				column.PropertyChanged -= OnColumnPropertyChanged;
			}
			var columns = new List<ExcelImportColumnVM> (width);
			for (int i = 0; i < width; i++) {
				// The column gets the Columns property rather than the local list, so name clashes
				// are checked against whatever set is current when it validates.
				var column = new ExcelImportColumnVM (i, string.Empty, () => Columns);
				column.PropertyChanged += OnColumnPropertyChanged;
				columns.Add (column);
			}
			Columns = columns;

			Analyse ();
			OnPropertyChanged (nameof (Columns));
			OnPropertyChanged (nameof (FirstRowIsHeader));
		}

		/// <summary>
		/// Analyses afresh the columns and the worksheet's rows under the current choice of which row is the header.
		/// </summary>
		private void Analyse () {
			var names = ExcelHeaderAnalysis.ColumnNames (m_firstRow.Select (c => c.Text).ToList (), Columns.Count, FirstRowIsHeader);
			// Only the first MAX_PREVIEW_ROWS data rows are analysed, so type inference and
			// selection choices see at most 20 rows, not the whole worksheet.
			var dataRows = (FirstRowIsHeader ? m_allRows.Skip (1) : m_allRows).ToList ().Take (MAX_PREVIEW_ROWS).ToList ();

			for (int i = 0; i < Columns.Count; i++) {
				// A row without a cell in the column contributes an empty cell.
				var values = dataRows.Select (row => i < row.Count ? row[i] : ExcelCell.Empty).ToList ();
				// The number format is stamped on the column, which previews its cells under it.
				Columns[i].NumberFormat = NumberFormat;
				// ResetName bypasses sanitising, so the analysed name is taken as it stands,
				// unlike a name typed into Name.
				Columns[i].ResetName (names[i]);
				// The inferred type replaces any type the user chose, so every re-analysis (header
				// toggle, decimal separator, new worksheet) discards manual type choices.
				Columns[i].ResetType (ExcelTypeAnalysis.InferType (values, NumberFormat), ExcelTypeAnalysis.SelectionChoices (values));
			}

			// Cells are built after every column has its type and number format, since each cell
			// computes its display text and problem when constructed.
			PreviewRows = dataRows.Select (row => (IReadOnlyList<ExcelImportCellVM>) Columns.Select (column => new ExcelImportCellVM (column, column.Index < row.Count ? row[column.Index] : ExcelCell.Empty)).ToList ()).ToList ();
			// A column's conversion warning counts the preview's values that do not convert, so it is refreshed once the whole preview is known.
			foreach (var column in Columns) {
				column.RefreshConversionWarning (PreviewRows);
			}
			OnPropertyChanged (nameof (PreviewRows));
			OnPropertyChanged (nameof (TotalRowCount));
			OnPropertyChanged (nameof (PreviewSummary));
			OnPropertyChanged (nameof (CanImport));
		}

		/// <summary>
		/// Called when a column has changed, and revalidates every column: whether a column has a problem depends on the other columns.
		/// </summary>
		private void OnColumnPropertyChanged (object? sender, PropertyChangedEventArgs? e) {
			switch (e?.PropertyName) {
			case nameof (ExcelImportColumnVM.Type):
			case nameof (ExcelImportColumnVM.Name):
				// Every column is revalidated because a rename or type change can create or remove
				// a clash in another column too.
				foreach (var column in Columns) {
					column.RevalidateName ();
				}
				// Converting a preview value depends on the column's current attribute type, so the preview's displayed value and whether it has a problem are recomputed whenever that changes.
				if (e.PropertyName == nameof (ExcelImportColumnVM.Type) && sender is ExcelImportColumnVM changedColumn) {
					foreach (var row in PreviewRows) {
						// Preview rows always hold one cell per column, so this check only guards
						// against a preview built for other columns.
						if (changedColumn.Index < row.Count) {
							row[changedColumn.Index].Refresh ();
						}
					}
					// ...as does the column's conversion warning.
					changedColumn.RefreshConversionWarning (PreviewRows);
				}
				// CanImport follows any name or type change because it depends on every imported
				// column's error state.
				OnPropertyChanged (nameof (CanImport));
				break;
			}
		}
	}
}
