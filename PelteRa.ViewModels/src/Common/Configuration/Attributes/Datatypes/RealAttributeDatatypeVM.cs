/*
 * Exposes the lower and upper bounds of a real-number attribute datatype for editing, with
 * undo/redo and validation errors. The model stores "no bound" as double.MinValue or
 * double.MaxValue, and the properties turn those values into null. Each setter writes to the model
 * config, raises a change notification and refreshes the constraint warning. The model config
 * reports validation status changes, which are turned into document errors keyed by property name.
 * Undo/redo goes through the explicit indexer, which also moves focus to the field that was
 * changed.
 */
using System.ComponentModel;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Issues;
using PelteRa.ViewModels.Common.Errors;
using Utilities.DotNet.UndoRedo.Generators;
using Utilities.DotNet.WPF.Common;

namespace PelteRa.ViewModels.Common.Configuration.Attributes.Datatypes
{
	public sealed class RealAttributeDatatypeVM : AttributeDatatypeVM, IUndoRedoManagedObject
	{
		internal RealAttributeDatatypeVM(IAttributeDatatype model)
			: base(model)
		{
			// The generators are bound to the same property names that the IUndoRedoManagedObject
			// indexer answers to. Their description lambdas read Name when they run, so a renamed
			// attribute shows its current name.
			m_actionGeneratorMinValue = new ManagedObjectActionGenerator(this, nameof(MinValue), values => $"Edit attribute '{Name}' minimum value");
			m_actionGeneratorMaxValue = new ManagedObjectActionGenerator(this, nameof(MaxValue), values => $"Edit attribute '{Name}' maximum value");
			ModelConfig.PropertyChanged += OnModelConfigPropertyChangedEvent;
		}

		public double? MinValue
		{
			// A stored double.MinValue reads back as null, so an explicit value equal to
			// double.MinValue looks the same as "unlimited".
			get => ModelConfig.MinValue != double.MinValue ? ModelConfig.MinValue : null;
			set
			{
				// Nullable comparison: setting null when the model already holds double.MinValue
				// returns here without raising a notification.
				if (MinValue == value)
				{
					return;
				}

				// Clearing the field stores double.MinValue, so the lower bound becomes unlimited.
				ModelConfig.MinValue = value ?? double.MinValue;
				OnPropertyChanged(nameof(MinValue));
				RefreshConstraintWarning();
			}
		}

		public double? MaxValue
		{
			// double.MaxValue is the sentinel for an unlimited upper bound and is shown as null,
			// mirroring MinValue.
			get => ModelConfig.MaxValue != double.MaxValue ? ModelConfig.MaxValue : null;
			set
			{
				if (MaxValue == value)
				{
					return;
				}

				ModelConfig.MaxValue = value ?? double.MaxValue;
				OnPropertyChanged(nameof(MaxValue));
				RefreshConstraintWarning();
			}
		}

		/// <summary>
		/// The undo/redo indexer returns the boxed nullable bound, or null for any other property
		/// name.
		/// </summary>
		object IUndoRedoManagedObject.this[string propertyName]
		{
			get => propertyName switch
			{
				nameof(MinValue) => MinValue,
				nameof(MaxValue) => MaxValue,
				_ => default
			};

			// Setting a value through the indexer also scrolls to and focuses the edited field, so
			// the user can see what undo or redo changed. A null value unboxes to a null double?,
			// and unknown names are ignored.
			set
			{
				switch (propertyName)
				{
					case nameof(MinValue):
						MinValue = (double?)value;
						BringMinValueIntoView();
						break;
					case nameof(MaxValue):
						MaxValue = (double?)value;
						BringMaxValueIntoView();
						break;
				}
			}
		}

		public DelegateTrigger MinValueSetFocus { get; } = new DelegateTrigger();
		public DelegateTrigger MaxValueSetFocus { get; } = new DelegateTrigger();

		private readonly ManagedObjectActionGenerator m_actionGeneratorMaxValue;
		private readonly ManagedObjectActionGenerator m_actionGeneratorMinValue;

		/// <summary>
		/// The Model null check guards the unsubscription, because ModelConfig dereferences
		/// Model.Config. The generators are disposed only on explicit disposal.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (Model is not null)
			{
				ModelConfig.PropertyChanged -= OnModelConfigPropertyChangedEvent;
			}

			if (disposing)
			{
				m_actionGeneratorMinValue.Dispose();
				m_actionGeneratorMaxValue.Dispose();
			}

			base.Dispose(disposing);
		}

		/// <summary>
		/// The cast throws if the model config is not a real-number config.
		/// </summary>
		private IRealAttributeDatatypeConfig ModelConfig => (IRealAttributeDatatypeConfig)Model.Config;

		/// <summary>
		/// A null issue is passed to SetError and clears the error under this key. A non-null issue
		/// creates an error whose navigation action focuses the minimum field.
		/// </summary>
		private void UpdateMinValueValidation()
		{
			DocumentErrorInfo error = null;
			IIssueInfo issue = ModelConfig.MinValueValidationStatus;
			if (issue is not null)
			{
				error = new DocumentErrorInfo(ErrorManager, issue.Severity, "Invalid minimum value for attribute '" + Name + "'", issue.Description, BringMinValueIntoView, issue.Description);
			}

			ErrorManager.SetError(nameof(MinValue), error);
		}

		private void UpdateMaxValueValidation()
		{
			DocumentErrorInfo error = null;
			IIssueInfo issue = ModelConfig.MaxValueValidationStatus;
			if (issue is not null)
			{
				error = new DocumentErrorInfo(ErrorManager, issue.Severity, "Invalid maximum value for attribute '" + Name + "'", issue.Description, BringMaxValueIntoView, issue.Description);
			}

			ErrorManager.SetError(nameof(MaxValue), error);
		}

		private void BringMinValueIntoView()
		{
			ParentEditionContext.BringIntoView(this);
			MinValueSetFocus.Activate();
		}

		private void BringMaxValueIntoView()
		{
			ParentEditionContext.BringIntoView(this);
			MaxValueSetFocus.Activate();
		}

		/// <summary>
		/// Only changes to the validation status are handled here. Bound value changes from the
		/// setters are already reported by the setters themselves.
		/// </summary>
		private void OnModelConfigPropertyChangedEvent(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName is null)
			{
				return;
			}

			switch (e.PropertyName)
			{
				case nameof(IRealAttributeDatatypeConfig.MinValueValidationStatus):
					UpdateMinValueValidation();
					break;
				case nameof(IRealAttributeDatatypeConfig.MaxValueValidationStatus):
					UpdateMaxValueValidation();
					break;
			}
		}

	}
}
