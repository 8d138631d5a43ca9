using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using PelteRa.Assessment.Core.Documents;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Interop.Excel;
using Utilities.DotNet.Observables;

namespace PelteRa.ViewModels.Dialogs.Import {
	/// <summary>
	/// View model of a column of an Excel worksheet being imported: its name—taken from the worksheet's header row when there is one—the attribute type it is imported as, and whether it is imported at all.
	/// </summary>
	public sealed class ExcelImportColumnVM : ObservableObject, INotifyDataErrorInfo {
		/// <summary>
		/// The attribute types that a column may be imported as.
		/// </summary>
		public static IReadOnlyList<EExcelImportColumnType> AvailableTypes { get; } = (EExcelImportColumnType[]) Enum.GetValues (typeof (EExcelImportColumnType));

		/// <summary>
		/// The number format under which the column's previewed values are read.
		/// </summary>
		private IFormatProvider m_numberFormat;

		/// <summary>
		/// Obtains all columns of the worksheet, this one included.
		/// </summary>
		private readonly Func<IReadOnlyList<ExcelImportColumnVM>> m_siblings;

		internal IFormatProvider NumberFormat {
			get => m_numberFormat;
			set {
				if (Equals (m_numberFormat, value)) {
					return;
				}
				m_numberFormat = value;
				OnPropertyChanged (nameof (NumberFormat));
			}
		}

		/// <summary>
		/// Gets the continuous index of the column in the worksheet, starting at zero.
		/// </summary>
		public int Index { get; }

		/// <summary>
		/// The name the column's cells are imported under.
		/// </summary>
		private string m_name;

		/// <summary>
		/// The validation problem of <see cref="Name"/>, or null if it has none.
		/// </summary>
		private string? m_nameError;

		/// <summary>
		/// The conversion warning, or null if none.
		/// </summary>
		private string? m_typeWarning;

		public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

		/// <summary>
		/// Gets or sets the name of the column. A name that is set is sanitised first.
		/// </summary>
		public string Name {
			get => m_name;
			set {
				if (string.Equals (m_name, value, StringComparison.Ordinal)) {
					return;
				}
				// The sanitised result is compared again, so a value that sanitises to the current
				// name raises no change.
				var sanitisedValue = ExcelHeaderAnalysis.Sanitize (value ?? string.Empty);
				if (m_name == sanitisedValue) {
					return;
				}
				m_name = sanitisedValue;
				OnPropertyChanged (nameof (Name));
				// Whether the name clashes with another imported column's may have changed.
				RevalidateName ();
			}
		}
		/// <summary>
		/// The attribute type the column is imported as.
		/// </summary>
		private EExcelImportColumnType m_type;

		/// <summary>
		/// Gets the attribute type the column data is imported as.
		/// </summary>
		public EExcelImportColumnType Type {
			get => m_type;
			set {
				if (m_type == value) {
					return;
				}

				m_type = value;
				OnPropertyChanged (nameof (Type));
				// IsImported and AttributeType are derived from Type, so they change with it.
				OnPropertyChanged (nameof (IsImported));
				OnPropertyChanged (nameof (AttributeType));
				// Whether the column is imported decides whether its name is validated at all.
				RevalidateName ();
			}
		}

		/// <summary>
		/// Gets whether the column is imported at all.
		/// </summary>
		public bool IsImported => this.Type != EExcelImportColumnType.NotImported;

		/// <summary>
		/// The permitted values of the column when imported as a selection, as analysed from the worksheet.
		/// </summary>
		private IReadOnlyList<string> m_choices = Array.Empty<string> ();

		/// <summary>
		/// Gets the permitted values of the column when imported as a selection, as analysed from the worksheet.
		/// </summary>
		public IReadOnlyList<string> Choices {
			get => m_choices;
			private set {
				// Compared by reference, so a new list with the same values still raises a change.
				if (Equals (m_choices, value)) {
					return;
				}

				m_choices = value;
				OnPropertyChanged (nameof (Choices));
			}
		}

		/// <summary>
		/// Gets the identifier of the attribute type the column is imported as.
		/// </summary>
		public EAttributeDataType AttributeType
			=> Type switch {
				EExcelImportColumnType.Integer => EAttributeDataType.Integer,
				EExcelImportColumnType.Real => EAttributeDataType.Real,
				EExcelImportColumnType.Date => EAttributeDataType.DateTime,
				EExcelImportColumnType.Boolean => EAttributeDataType.Boolean,
				EExcelImportColumnType.Selection => EAttributeDataType.Selection,
				EExcelImportColumnType.RichText => EAttributeDataType.RichText,
				// Plain text, and also a column that is not imported, whose values are not used.
				_ => EAttributeDataType.PlainText,
			};

		/// <summary>
		/// Gets whether the column has a problem and so cannot be imported.
		/// </summary>
		public bool HasErrors => m_nameError is not null;

		/// <summary>
		/// Gets why the column cannot be imported, or null if it can.
		/// </summary>
		public string? NameError => m_nameError;

		/// <summary>
		/// Gets the warning that importing the column converts its values lossily, or null if it does not.
		/// </summary>
		public string? TypeWarning {
			get => m_typeWarning;
			private set {
				if (m_typeWarning == value) {
					return;
				}
				m_typeWarning = value;
				OnPropertyChanged (nameof (TypeWarning));
				OnPropertyChanged (nameof (HasTypeWarning));
				// The warning is reported as an error of the Type property.
				ErrorsChanged?.Invoke (this, new DataErrorsChangedEventArgs (nameof (Type)));
			}
		}

		/// <summary>
		/// Gets whether the column has a conversion warning.
		/// </summary>
		public bool HasTypeWarning => m_typeWarning is not null;

		/// <summary>
		/// Gets the problems of a property: the name's validation problem for <see cref="Name"/>, the conversion warning for <see cref="Type"/>.
		/// </summary>
		public IEnumerable GetErrors (string? propertyName) {
			if (propertyName == nameof (Name) && m_nameError is not null) {
				yield return m_nameError;
			}
			if (propertyName == nameof (Type) && m_typeWarning is not null) {
				yield return m_typeWarning;
			}
		}

		public ExcelImportColumnVM (int index, string name, Func<IReadOnlyList<ExcelImportColumnVM>> siblings) {
			this.Index = index;
			m_name = name;
			m_siblings = siblings;
		}

		/// <summary>
		/// Gives the column its name as analysed afresh from a new worksheet.
		/// </summary>
		internal void ResetName (string name) {
			m_name = name;
			OnPropertyChanged (nameof (Name));
			RevalidateName ();
		}

		/// <summary>
		/// Gives the column its type and choices as analysed afresh from a new worksheet.
		/// </summary>
		internal void ResetType (EExcelImportColumnType type, IReadOnlyList<string> choices) {
			// Choices are always replaced, even when the type is unchanged, because a new
			// worksheet may yield other values.
			Choices = choices;
			OnPropertyChanged (nameof (Choices));

			// An unchanged type skips revalidating here; ResetName, called just before, already
			// revalidated the name.
			if (m_type == type) {
				return;
			}
			m_type = type;
			OnPropertyChanged (nameof (Type));
			OnPropertyChanged (nameof (IsImported));
			OnPropertyChanged (nameof (AttributeType));
			RevalidateName ();
		}

		/// <summary>
		/// Recomputes the conversion warning from the previewed rows: how many of the column's previewed values do not convert under its attribute type. A column that is not imported has no warning.
		/// </summary>
		internal void RefreshConversionWarning (IReadOnlyList<IReadOnlyList<ExcelImportCellVM>> previewRows) {
			if (!this.IsImported) {
				TypeWarning = null;
				return;
			}
			// Counted over the preview only, so a column can still hold unconvertible values
			// beyond the first 20 rows.
			var problemCount = previewRows.Count (row => Index < row.Count && row[Index].HasProblem);
			TypeWarning = problemCount switch {
				0 => null,
				1 => $"1 previewed value does not convert and would take the default value.",
				_ => $"{problemCount} previewed values do not convert and would take the default value.",
			};
		}

		/// <summary>
		/// Recomputes the validation problem from scratch, as it depends on the other columns too, raising change notifications when it changed.
		/// </summary>
		internal void RevalidateName () {
			var nameError = Validate ();
			// Notifications only when the message text changes, so repeated revalidation of every
			// column stays quiet.
			if (nameError == m_nameError) {
				return;
			}
			m_nameError = nameError;
			OnPropertyChanged (nameof (HasErrors));
			OnPropertyChanged (nameof (NameError));
			ErrorsChanged?.Invoke (this, new DataErrorsChangedEventArgs (nameof (Name)));
		}

		/// <summary>
		/// Obtains the validation problem of the column's imported name, or null if that name is valid: an imported column needs a non-blank name that no other imported column
		/// has, ignoring case.
		/// </summary>
		private string? Validate () {
			if (!this.IsImported) {
				return null;
			}
			if (string.IsNullOrWhiteSpace (m_name)) {
				return "The column needs a name.";
			}
			// Names clash ignoring case, so "Cost" and "cost" are rejected; columns that are not
			// imported never clash.
			if (!m_siblings ().Any (other => !ReferenceEquals (other, this) && other.IsImported && string.Equals (other.Name, m_name, StringComparison.OrdinalIgnoreCase))) {
				return null;
			}
			return "Another imported column is already called '" + m_name + "'.";
		}
	}
}
