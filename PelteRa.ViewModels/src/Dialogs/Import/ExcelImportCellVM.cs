using System;
using PelteRa.Interop.Excel;
using PelteRa.ViewModels.Services.Documents;
using Utilities.DotNet.Observables;

namespace PelteRa.ViewModels.Dialogs.Import {
	/// <summary>
	/// A previewed cell of an Excel worksheet being imported: its raw textual content and, when its column is to be imported, how that content is read under the column's choice of attribute type and how it is written to that attribute.
	/// </summary>
	public sealed class ExcelImportCellVM : ObservableObject {
		/// <summary>
		/// The column the cell is a part of.
		/// </summary>
		private readonly ExcelImportColumnVM m_column;

		/// <summary>
		/// Gets the raw textual content of the cell as typed.
		/// </summary>
		public string RawText { get; }

		/// <summary>
		/// The content of the cell as it would be written to the attribute of the worksheet's column under its current attribute type, once imported.
		/// </summary>
		private string m_displayText;

		/// <summary>
		/// Gets the content of the cell as it would be written to the attribute of the worksheet's column under its current attribute type, once imported.
		/// </summary>
		public string DisplayText {
			get => m_displayText;
			private set {
				if (string.Equals (m_displayText, value, StringComparison.Ordinal)) {
					return;
				}
				m_displayText = value;
				OnPropertyChanged (nameof (DisplayText));
			}
		}

		/// <summary>
		/// The reason writing the cell's content to its column's attribute fails, or null when it succeeds.
		/// </summary>
		private string? m_problem;

		/// <summary>
		/// Gets why writing the cell's content to its column's attribute fails, or null when it succeeds.
		/// </summary>
		public string? Problem {
			get => m_problem;
			private set {
				if (string.Equals (m_problem, value, StringComparison.Ordinal)) {
					return;
				}
				m_problem = value;
				OnPropertyChanged (nameof (HasProblem));
				OnPropertyChanged (nameof (Problem));
			}
		}

		/// <summary>
		/// Gets whether the content of the cell cannot be written to its column's attribute under the column's current attribute type.
		/// </summary>
		public bool HasProblem => Problem is not null;

		/// <summary>
		/// Gets whether the cell's column is imported at all, so its content is read and written to an attribute rather than displayed as it is.
		/// </summary>
		public bool IsImported => m_column.IsImported;

		public ExcelImportCellVM (ExcelImportColumnVM column, ExcelCell cell) {
			m_column = column;
			RawText = cell.Text;
			DisplayText = string.Empty;
			Refresh ();
		}

		/// <summary>
		/// Recomputes how the content of the cell would be written to the attribute of its column under the column's current attribute type.
		/// </summary>
		internal void Refresh () {
			// A column that is not imported shows the raw text and never has a problem, so it adds
			// nothing to its conversion warning.
			if (!m_column.IsImported) {
				DisplayText = RawText;
				Problem = null;
			} else {
				// The column's current choices and number format are read at each refresh, so the
				// column must have them set before cells are built or refreshed.
				DisplayText = TypedCellWriter.Preview (m_column.AttributeType, RawText, m_column.Choices, out var problem, m_column.NumberFormat);
				Problem = problem;
			}
			// Raised unconditionally so bindings pick up IsImported, which has no setter of its
			// own to notify through.
			OnPropertyChanged (nameof (DisplayText));
			OnPropertyChanged (nameof (Problem));
			OnPropertyChanged (nameof (HasProblem));
			OnPropertyChanged (nameof (IsImported));
		}
	}
}
