/*
 * Exposes the plain-text datatype's maximum length as a nullable value, with null standing for the
 * int.MaxValue the config stores when there is no limit. The setter writes the config, raises
 * notification and recounts existing values that break the new limit; one undo/redo generator is
 * paired with the explicit indexer.
 */
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.ViewModels.Common.Errors;
using PelteRa.Actions.Generic;
using Utilities.DotNet.UndoRedo;
using Utilities.DotNet.UndoRedo.Generators;
using Utilities.DotNet.WPF.Common;

namespace PelteRa.ViewModels.Common.Configuration.Attributes.Datatypes;

public sealed class PlainTextAttributeDatatypeVM : AttributeDatatypeVM, IUndoRedoManagedObject
{
	private readonly ManagedObjectActionGenerator m_actionGenerator;

	public int? MaxLength
	{
		get
		{
			if (ModelConfig.MaxLength == int.MaxValue)
			{
				return null;
			}

			return ModelConfig.MaxLength;
		}
		set
		{
			// As with the integer bounds, the second, raw comparison catches setting int.MaxValue
			// when the config already holds it, which the nullable comparison misses.
			if (MaxLength == value)
			{
				return;
			}

			if (value == ModelConfig.MaxLength)
			{
				return;
			}

			if (value is int newValue)
			{
				ModelConfig.MaxLength = newValue;
			}
			else
			{
				ModelConfig.MaxLength = int.MaxValue;
			}

			OnPropertyChanged(nameof(MaxLength));
			RefreshConstraintWarning();
		}
	}

	object? IUndoRedoManagedObject.this[string propertyName]
	{
		get
		{
			return propertyName switch
			{
				nameof(MaxLength) => MaxLength,
				_ => default(int?)
			};
		}
		set
		{
			if (propertyName.Equals(nameof(MaxLength)))
			{
				MaxLength = (int?)value;
				BringMaxLengthIntoView();
			}
		}
	}

	public DelegateTrigger MaxLengthSetFocus { get; } = new DelegateTrigger();

	internal PlainTextAttributeDatatypeVM(IAttributeDatatype model) : base(model)
	{
		m_actionGenerator = new ManagedObjectActionGenerator(this, nameof(MaxLength), _ => $"Edit attribute '{Name}' maximum text length");
	}

	/// <summary>
	/// No config event is subscribed in this class, so only the action generator needs releasing.
	/// </summary>
	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			m_actionGenerator.Dispose();
		}

		base.Dispose(disposing);
	}

	private IPlainTextAttributeDatatypeConfig ModelConfig => (IPlainTextAttributeDatatypeConfig)Model.Config;

	private void BringMaxLengthIntoView()
	{
		ParentEditionContext!.BringIntoView(this);
		MaxLengthSetFocus.Activate();
	}
}
