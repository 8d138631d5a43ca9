/*
 * Exposes the integer datatype's minimum and maximum as nullable values, where null stands for the
 * int.MinValue and int.MaxValue the config stores when there is no bound. Each setter writes the
 * config, raises change notification, then recounts existing values that break the new bounds
 * through RefreshConstraintWarning. Validation status for each bound arrives through the config's
 * PropertyChanged event and becomes a document error whose navigation callback focuses that
 * bound's field. One undo/redo generator per bound is paired with the explicit indexer.
 */
using System.ComponentModel;
using Utilities.DotNet.UndoRedo.Generators;
using Utilities.DotNet.WPF.Common;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.ViewModels.Common.Errors;

namespace PelteRa.ViewModels.Common.Configuration.Attributes.Datatypes;

public sealed class IntegerAttributeDatatypeVM : AttributeDatatypeVM, IUndoRedoManagedObject
{
	private readonly ManagedObjectActionGenerator m_actionGeneratorMinValue;
	private readonly ManagedObjectActionGenerator m_actionGeneratorMaxValue;

	public int? MinValue
	{
		get
		{
			if (ModelConfig.MinValue == int.MinValue)
			{
				return null;
			}

			return ModelConfig.MinValue;
		}
		set
		{
			// Two checks are needed because the getter maps the stored minimum to null: setting
			// int.MinValue while the config already holds int.MinValue compares null with
			// int.MinValue here and passes, but the raw comparison below catches it and returns.
			if (MinValue == value)
			{
				return;
			}

			if (value == ModelConfig.MinValue)
			{
				return;
			}

			if (value is int newValue)
			{
				ModelConfig.MinValue = newValue;
			}
			else
			{
				// Clearing the bound stores the sentinel; for example, setting null over a stored
				// 5 writes int.MinValue, and the getter then returns null.
				ModelConfig.MinValue = int.MinValue;
			}

			OnPropertyChanged(nameof(MinValue));
			RefreshConstraintWarning();
		}
	}

	public int? MaxValue
	{
		get
		{
			if (ModelConfig.MaxValue == int.MaxValue)
			{
				return null;
			}

			return ModelConfig.MaxValue;
		}
		set
		{
			if (MaxValue == value)
			{
				return;
			}

			if (value == ModelConfig.MaxValue)
			{
				return;
			}

			if (value is int newValue)
			{
				ModelConfig.MaxValue = newValue;
			}
			else
			{
				ModelConfig.MaxValue = int.MaxValue;
			}

			OnPropertyChanged(nameof(MaxValue));
			RefreshConstraintWarning();
		}
	}

	object? IUndoRedoManagedObject.this[string propertyName]
	{
		get
		{
			return propertyName switch
			{
				nameof(MinValue) => MinValue,
				nameof(MaxValue) => MaxValue,
				_ => default(int?)
			};
		}
		set
		{
			// Names other than MinValue and MaxValue are ignored; after writing, the matching
			// field is scrolled into view and focused.
			switch (propertyName)
			{
				case nameof(MinValue):
					MinValue = (int?)value;
					BringMinValueIntoView();
					break;
				case nameof(MaxValue):
					MaxValue = (int?)value;
					BringMaxValueIntoView();
					break;
			}
		}
	}

	public DelegateTrigger MinValueSetFocus { get; } = new DelegateTrigger();

	public DelegateTrigger MaxValueSetFocus { get; } = new DelegateTrigger();

	internal IntegerAttributeDatatypeVM(IAttributeDatatype model) : base(model)
	{
		m_actionGeneratorMinValue = new ManagedObjectActionGenerator(this, nameof(MinValue), _ => $"Edit attribute '{Name}' minimum value");
		m_actionGeneratorMaxValue = new ManagedObjectActionGenerator(this, nameof(MaxValue), _ => $"Edit attribute '{Name}' maximum value");

		ModelConfig.PropertyChanged += OnModelConfigPropertyChangedEvent;
	}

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

	private IIntegerAttributeDatatypeConfig ModelConfig => (IIntegerAttributeDatatypeConfig)Model.Config;

	private void UpdateMinValueValidation()
	{
		var errorInfo = default(DocumentErrorInfo?);
		var issueInfo = ModelConfig.MinValueValidationStatus;
		// A null status leaves errorInfo null, which clears any earlier error stored under the
		// MinValue key.
		if (issueInfo is not null)
		{
			errorInfo = new DocumentErrorInfo(ErrorManager, issueInfo.Severity, $"Invalid minimum value for attribute '{Name}'", issueInfo.Description, BringMinValueIntoView, issueInfo.Description);
		}

		ErrorManager.SetError(nameof(MinValue), errorInfo);
	}

	private void UpdateMaxValueValidation()
	{
		var errorInfo = default(DocumentErrorInfo?);
		var issueInfo = ModelConfig.MaxValueValidationStatus;
		if (issueInfo is not null)
		{
			errorInfo = new DocumentErrorInfo(ErrorManager, issueInfo.Severity, $"Invalid maximum value for attribute '{Name}'", issueInfo.Description, BringMaxValueIntoView, issueInfo.Description);
		}

		ErrorManager.SetError(nameof(MaxValue), errorInfo);
	}

	private void BringMinValueIntoView()
	{
		ParentEditionContext!.BringIntoView(this);
		MinValueSetFocus.Activate();
	}

	private void BringMaxValueIntoView()
	{
		ParentEditionContext!.BringIntoView(this);
		MaxValueSetFocus.Activate();
	}

	/// <summary>
	/// Only the two validation-status properties are handled, so bound changes made directly on the
	/// config raise no notification from this view model.
	/// </summary>
	private void OnModelConfigPropertyChangedEvent(object? sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName is null)
		{
			return;
		}

		if (e.PropertyName is nameof(IIntegerAttributeDatatypeConfig.MinValueValidationStatus))
		{
			UpdateMinValueValidation();
		}
		else if (e.PropertyName is nameof(IIntegerAttributeDatatypeConfig.MaxValueValidationStatus))
		{
			UpdateMaxValueValidation();
		}
	}
}
