using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Services.Configuration;
using PropertyChanged;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using Utilities.DotNet.Services;
using Utilities.DotNet.WPF.Controls;

namespace PelteRa.Dialogs
{
	/// <summary>
	/// Dialog through which the author changes the data type of a structured
	/// document attribute. Lists the selectable target types;
	/// selecting one runs the consequence analysis on this side and shows the full
	/// verdict — success (green), success with information loss (orange) or fail (red) —
	/// together with every value that cannot be converted. OK applies the conversion.
	/// </summary>
	[AddINotifyPropertyChangedInterface]
	public partial class AttributeTypeChangeDialog : DialogBase, IAttributeTypeChangeDialog
	{
		/// <summary>
		/// One selectable target type in the picker.
		/// </summary>
		public sealed record TargetChoice(string Name, EAttributeDataType Type);

		/// <summary>
		/// Computes the conversion plan for a candidate target type; called again on every
		/// selection change, so each verdict reflects the type just picked.
		/// </summary>
		private readonly Func<EAttributeDataType, AttributeConversionPlan> m_planner;

		/// <summary>
		/// Name of the attribute being changed.
		/// </summary>
		public string AttributeName { get; }

		/// <summary>
		/// Name of the attribute's current type.
		/// </summary>
		public string CurrentTypeName { get; }

		/// <summary>
		/// The target types the attribute data type field selects among (all selectable
		/// types, with the current one excluded).
		/// </summary>
		public IReadOnlyList<TargetChoice> TargetChoices { get; }

		/// <summary>
		/// The selected target type.
		/// </summary>
		[OnChangedMethod(nameof(OnSelectedTargetChanged))]
		public TargetChoice? SelectedTarget { get; set; }

		/// <summary>
		/// The computed conversion plan for <see cref="SelectedTarget"/>, or null while
		/// nothing is selected.
		/// </summary>
		public AttributeConversionPlan? SelectedPlan { get; private set; }

		/// <summary>
		/// Headline of the verdict panel.
		/// </summary>
		public string VerdictText { get; private set; }

		/// <summary>
		/// Colour of the verdict panel.
		/// </summary>
		public Brush VerdictBrush { get; private set; }

		/// <summary>
		/// Visibility of the verdict panel (collapsed while nothing is selected).
		/// </summary>
		public Visibility VerdictVisibility => SelectedPlan is null
			? Visibility.Collapsed : Visibility.Visible;

		/// <summary>
		/// Warnings of the selected plan.
		/// </summary>
		public IReadOnlyList<string> Warnings { get; private set; }

		/// <summary>
		/// The selectable target types, in the order the attribute type picker lists them.
		/// </summary>
		private static readonly EAttributeDataType[] SelectableTypes =
		{
			EAttributeDataType.PlainText, EAttributeDataType.RichText, EAttributeDataType.Integer,
			EAttributeDataType.Real, EAttributeDataType.Boolean, EAttributeDataType.DateTime,
			EAttributeDataType.Selection, EAttributeDataType.Computed
		};

		/// <summary>
		/// Initializes a new instance of the <see cref="AttributeTypeChangeDialog"/> class.
		/// </summary>
		internal AttributeTypeChangeDialog(Window owner, string attributeName, EAttributeDataType currentType,
			Func<EAttributeDataType, AttributeConversionPlan> planner) : base(owner)
		{
			m_planner = planner;
			AttributeName = attributeName;
			CurrentTypeName = TypeName(currentType);
			TargetChoices = SelectableTypes.Where(type => type != currentType)
				.Select(type => new TargetChoice(TypeName(type), type)).ToList();
			// Nothing is selected yet: the verdict panel starts collapsed and empty.
			OnSelectedTargetChanged();

			InitializeComponent();
			DataContext = this;
		}

		/// <inheritdoc />
		protected override void OnClosing(CancelEventArgs e)
		{
			// The verdict is visible before OK is pressed; a failing or discarding
			// conversion is therefore still applied only after an explicit second
			// confirmation that states how much will be affected.
			if (DialogResult == true)
			{
				// Pressing OK with no target selected keeps the dialog open instead of closing
				// with nothing to apply.
				if (SelectedPlan is null)
				{
					e.Cancel = true;
					MessageBox.Show(this, "Select the new type for the attribute.", Title,
						MessageBoxButton.OK, MessageBoxImage.Information);
				}
				else if (SelectedPlan.Verdict is EAttributeConversionVerdict.Partial
					     or EAttributeConversionVerdict.Blocked)
				{
					// Partial states how many values will be reset, while discarding everything
					// has no partial count to give, so the two verdicts get different wording.
					string message = SelectedPlan.Verdict == EAttributeConversionVerdict.Partial
						? $"{SelectedPlan.FailedValues} of {SelectedPlan.TotalValues} values cannot be converted and " +
						  "will be RESET to the default value.\n\nConvert anyway?"
						: "ALL stored values of this attribute will be discarded.\n\nConvert anyway?";

					// Any answer other than Yes, including closing the message box, cancels the
					// close and returns the user to the dialog.
					if (MessageBox.Show(this, message, Title,
						    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
					{
						e.Cancel = true;
					}
				}
			}

			// Runs after the checks so that a cancellation set above reaches the base handling.
			base.OnClosing(e);
		}

		/// <summary>
		/// Recomputes the plan and the verdict for the newly selected target type.
		/// </summary>
		private void OnSelectedTargetChanged()
		{
			// Clearing the selection yields a null plan, which collapses the verdict panel through
			// VerdictVisibility.
			SelectedPlan = SelectedTarget is null ? null : m_planner(SelectedTarget.Type);

			// Resetting text, warnings and colour keeps a stale verdict from a previous selection
			// off the collapsed panel.
			if (SelectedPlan is null)
			{
				VerdictText = string.Empty;
				Warnings = Array.Empty<string>();
				VerdictBrush = Brushes.Gray;
				return;
			}

			Warnings = SelectedPlan.Warnings;

			switch (SelectedPlan.Verdict)
			{
				case EAttributeConversionVerdict.Clean:
					// An attribute with zero stored values still reports Clean; the separate
					// wording avoids showing "All 0 values".
					VerdictText = SelectedPlan.TotalValues == 0
						? "The attribute holds no data — the type changes without any conversion."
						: $"All {SelectedPlan.TotalValues} values convert cleanly.";
					VerdictBrush = Brushes.Green;
					break;
				case EAttributeConversionVerdict.Lossy:
					VerdictText = $"All {SelectedPlan.TotalValues} values convert, but information is lost:";
					VerdictBrush = Brushes.DarkOrange;
					break;
				case EAttributeConversionVerdict.Partial:
					VerdictText = $"{SelectedPlan.FailedValues} of {SelectedPlan.TotalValues} values cannot be converted:";
					VerdictBrush = Brushes.Firebrick;
					break;
				// Shares the red colour with Partial because both verdicts lead to the second
				// confirmation when closing.
				case EAttributeConversionVerdict.Blocked:
					VerdictText = "All stored values will be DISCARDED:";
					VerdictBrush = Brushes.Firebrick;
					break;
			}
		}

		/// <summary>
		/// Concrete, user-facing name of an attribute data type.
		/// </summary>
		private static string TypeName(EAttributeDataType type) => type switch
		{
			EAttributeDataType.PlainText => "Plain Text",
			EAttributeDataType.RichText => "Rich Text",
			EAttributeDataType.Integer => "Integer",
			EAttributeDataType.Real => "Real",
			EAttributeDataType.Boolean => "Boolean",
			EAttributeDataType.DateTime => "Date/Time",
			EAttributeDataType.Selection => "Selection",
			EAttributeDataType.Computed => "Computed",
			_ => type.ToString()
		};

		/// <summary>
		/// Creator of the type change dialog interface.
		/// </summary>
		private sealed class AttributeTypeChangeDialogCreator : AutoRegisteredGlobalService<IAttributeTypeChangeDialogCreator>, IAttributeTypeChangeDialogCreator
		{
			/// <inheritdoc />
			public IAttributeTypeChangeDialog CreateDialog(
				string attributeName,
				EAttributeDataType currentType,
				Func<EAttributeDataType, AttributeConversionPlan> planner)
			{
				// Owned by the main window so the dialog is modal over the configuration UI.
				return new AttributeTypeChangeDialog(Application.Current.MainWindow, attributeName, currentType, planner);
			}
		}
	}
}
