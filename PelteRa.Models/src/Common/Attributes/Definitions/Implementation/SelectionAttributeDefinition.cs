/*
 * Attribute definition for selection attributes, whose initial value is a SelectionValue.
 * Multi-selection is not kept in a separate field: it is read from the initial value, and changing
 * it replaces that value. AllowEmpty comes from the selection config, and a change to it is raised
 * again on this definition. XML stores the initial value as sorted choice ids plus a mandatory
 * "multi" flag.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Datatypes.Implementation;
using PelteRa.Models.Common.Elements;
using Utilities.DotNet.Exceptions;
using Utilities.DotNet.XML;

namespace PelteRa.Models.Common.Attributes.Definitions.Implementation;

internal sealed class SelectionAttributeDefinition : AttributeDefinition<ISelectionValue>, ISelectionAttributeDefinition
{
	private const string MULTISELECTION_ATTRNAME = "multi";

	/// <inheritdoc/>
	public override bool IsMainContent
	{
		get => false;
		// Assigning false matches the fixed value and is ignored; assigning true always throws.
		set
		{
			if (IsMainContent == value)
			{
				return;
			}
			throw new NotSupportedException("Only Plain/Rich text attributes can be main content.");
		}
	}

	public bool IsMultiSelection => InitialValue.IsMultiSelection;

	/// <inheritdoc/>
	public ISelectionAttributeDatatypeConfig DatatypeConfig => (ISelectionAttributeDatatypeConfig)Datatype.Config;

	public bool AllowEmpty => DatatypeConfig.AllowEmpty;

	public ISelectionValue CreateValue(IEnumerable<ISelectionChoice> selectedChoices)
	{
		return new SelectionValue(Datatype, IsMultiSelection, selectedChoices);
	}

	public ISelectionValue CreateValue(ISelectionChoice selectedChoice)
	{
		// A null choice gives an empty selection rather than an error.
		return new SelectionValue(Datatype, IsMultiSelection, selectedChoice == null ? new ISelectionChoice[0] : new ISelectionChoice[1] { selectedChoice });
	}

	public void SetMultiSelection(bool multiSelection)
	{
		if (multiSelection == IsMultiSelection)
		{
			return;
		}
		// Switching to single selection keeps only the first chosen item, so {A, B} becomes {A}.
		// Switching to multi keeps all of them.
		List<ISelectionChoice> choices = (multiSelection ? InitialValue.SelectedChoices.ToList() : InitialValue.SelectedChoices.Take(1).ToList());
		InitialValue = new SelectionValue(Datatype, multiSelection, choices);
		OnPropertyChanged("IsMultiSelection");
	}

	internal SelectionAttributeDefinition(string name, string description, IAttributeDatatype datatype, IElementType owner)
		: base(name, description, datatype, owner, new SelectionValue(datatype, isMultiSelection: false))
	{
	}

	internal SelectionAttributeDefinition(XElement sourceXElement, ISharedAttributeDatatypeProvider datatypeProvider, IElementType owner)
		: base(sourceXElement, EAttributeDataType.Selection, datatypeProvider, owner, LoadInitialValueFrom)
	{
	}

	internal override void SaveTo(XElement targetElement)
	{
		base.SaveTo(targetElement);
		// An empty selection writes no initial-value attribute. "multi" is always written, because
		// loading requires it.
		string valueToStore = ((SelectionValue)InitialValue).GetValueToStore();
		if (!string.IsNullOrEmpty(valueToStore))
		{
			targetElement.SetAttributeValue(INITIAL_VALUE_ATTRNAME, valueToStore);
		}
		targetElement.SetAttributeValue(MULTISELECTION_ATTRNAME, InitialValue.IsMultiSelection);
	}

	private protected override bool OnDatatypePropertyChangedEvent(string propertyName, object oldValue, object newValue)
	{
		// Only AllowEmpty is forwarded, as a change of this definition's own AllowEmpty.
		if (propertyName == "AllowEmpty")
		{
			OnPropertyChanged(oldValue, newValue, "AllowEmpty");
			return true;
		}
		return false;
	}

	private static ISelectionValue LoadInitialValueFrom(XElement sourceElement, IAttributeDatatype datatype)
	{
		ISelectionAttributeDatatypeConfig datatypeConfig = (ISelectionAttributeDatatypeConfig)datatype.Config;
		bool isMultiSelection = sourceElement.MandatoryAttributeBool(MULTISELECTION_ATTRNAME);
		string text = sourceElement.OptionalAttribute(INITIAL_VALUE_ATTRNAME, string.Empty);
		// When the current attribute is missing or empty, the legacy attribute name is tried.
		if (string.IsNullOrEmpty(text))
		{
			text = sourceElement.OptionalAttribute(INITIAL_VALUE_ATTRNAME_LEGACY, string.Empty);
		}
		try
		{
			return new SelectionValue(text, isMultiSelection, datatypeConfig);
		}
		catch (Exception ex)
		{
			// Parse failures and unknown ids are rethrown as XmlFileProcessingException carrying
			// the source element.
			throw new XmlFileProcessingException(ex.Message, sourceElement, ex);
		}
	}
}
