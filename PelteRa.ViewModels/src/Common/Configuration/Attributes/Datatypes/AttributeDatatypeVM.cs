using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.ViewModels.Common.Configuration.Attributes.Definitions;
using PelteRa.ViewModels.Common.EditionContexts;

namespace PelteRa.ViewModels.Common.Configuration.Attributes.Datatypes;

/// <summary>
/// Base for datatype limit editors; it also counts existing values that break the current limits.
/// </summary>
public abstract class AttributeDatatypeVM : NestedEditionContextWithValidation
{
	/// <summary>
	/// Returns null for a datatype type with no editor here, and the parent is set only when an
	/// editor was created.
	/// </summary>
	public static AttributeDatatypeVM Create(IAttributeDatatype model, IEditionContextContainer parentEditionContext)
	{
		AttributeDatatypeVM? newSelf;
		switch (model.Config.Type)
		{
			case EAttributeDataType.PlainText:
				newSelf = new PlainTextAttributeDatatypeVM(model);
				break;
			case EAttributeDataType.Integer:
				newSelf = new IntegerAttributeDatatypeVM(model);
				break;
			case EAttributeDataType.Real:
				newSelf = new RealAttributeDatatypeVM(model);
				break;
			case EAttributeDataType.Selection:
				newSelf = new SelectionAttributeDatatypeVM(model);
				break;
			case EAttributeDataType.Computed:
				newSelf = new ComputedAttributeDatatypeVM(model);
				break;
			default:
				newSelf = null;
				break;
		}

		if (newSelf is not null)
		{
			newSelf.ParentEditionContext = parentEditionContext;
		}

		return newSelf;
	}

	private string? m_constraintWarning;

	private protected IAttributeDatatype Model { get; }

	/// <summary>
	/// Assumes the parent is an attribute definition view model; any other parent throws here.
	/// </summary>
	private protected string Name => ((AttributeDefinitionVM)ParentEditionContext!).Model.Name;

	/// <summary>
	/// Warning message about existing values that don't satisfy the current constraints,
	/// e.g. existing values which are less than the new MinValue. <see langword="null"/>
	/// if there is no such value.
	/// </summary>
	public string? ConstraintWarning
	{
		get
		{
			return m_constraintWarning;
		}
		private set
		{
			// The check avoids raising change notifications for both properties when the message
			// is the same.
			if (m_constraintWarning == value)
			{
				return;
			}

			m_constraintWarning = value;
			OnPropertyChanged(nameof(ConstraintWarning));
			OnPropertyChanged(nameof(HasConstraintWarning));
		}
	}

	/// <summary>
	/// <see langword="true"/> if there is any existing value that does not satisfy the
	/// current constraints, e.g. existing values which are less than the new <see cref="IIntegerAttributeDatatypeConfig.MinValue"/>.
	/// </summary>
	public bool HasConstraintWarning
	{
		get
		{
			return m_constraintWarning is not null;
		}
	}

	protected AttributeDatatypeVM(IAttributeDatatype model)
	{
		Model = model;
	}

	/// <summary>
	/// Example: a count of 0 clears the warning, 1 uses the singular message, and 3 gives "3
	/// existing values do not satisfy these constraints."
	/// </summary>
	private protected void RefreshConstraintWarning()
	{
		var count = CountInvalidValues();
		ConstraintWarning = count switch
		{
			0 => null,
			1 => "1 existing value does not satisfy these constraints.",
			_ => $"{count} existing values do not satisfy these constraints.",
		};
	}

	private int CountInvalidValues()
	{
		// Without a definition parent or a value counter above it, nothing can be checked, so no
		// warning is shown.
		if (ParentEditionContext is not AttributeDefinitionVM parentConfigVM)
		{
			return 0;
		}

		if (parentConfigVM.ParentEditionContext is not IAttributeValueCounter counter)
		{
			return 0;
		}

		return counter.CountInvalidValues(parentConfigVM.Model);
	}
}
