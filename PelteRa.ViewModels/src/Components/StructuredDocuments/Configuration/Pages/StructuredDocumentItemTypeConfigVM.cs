/*
 * Edits one item type of a structured document and writes each accepted change straight into the
 * model: the name, the description and the header flag, each with its own undo action generator.
 * Setting Name runs ValidateName. It rejects empty names and names that match a sibling once case
 * and surrounding whitespace are ignored, and only a valid name is copied, trimmed, into the
 * model. While the name is invalid, the model keeps its last valid name, and the reason appears in
 * NameValidationError, which lifts HighestIssueSeverity to Error. The attribute hooks (data
 * presence, type-change plans, converted values, auto-id backfill, value counts) hand the work to
 * helpers that scan every item of the document.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.Models.Common.Attributes.Values;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Components.StructuredDocuments.Items;
using PelteRa.Models.Issues;
using PelteRa.ViewModels.Common.Configuration.Attributes.Datatypes;
using PelteRa.ViewModels.Common.Configuration.Attributes.Definitions;
using PelteRa.ViewModels.Common.Configuration.Elements;
using PelteRa.ViewModels.Common.EditionContexts;
using PelteRa.ViewModels.Utils;
using Utilities.DotNet.UndoRedo;
using Utilities.DotNet.UndoRedo.Generators;

namespace PelteRa.ViewModels.Components.StructuredDocuments.Configuration.Pages;

/// <summary>
/// Configuration of a single <see cref="IStructuredDocumentItemType"/>: its name, description
/// and header flag plus its declared attributes (inherited from <see cref="ElementTypeConfigVM"/>).
/// The name must not be empty and must be unique (ignoring case and surrounding whitespace)
/// among the item types of the document.
/// </summary>
public class StructuredDocumentItemTypeConfigVM
    : ElementTypeConfigVM, IUndoRedoManagedObject, INotifyPropertyChanged, IAttributeValueCounter,
      IAutoIdBackfiller
{
    /// <summary>
    /// The document whose configuration lists the sibling item types and whose items hold the
    /// attribute values that the attribute hooks scan.
    /// </summary>
    private readonly IStructuredDocument m_document;

    private string m_name;

    private readonly ManagedObjectActionGenerator m_actionGeneratorName;

    public string Name
    {
        get => m_name;
        set
        {
            // Ordinal comparison, so a change of case alone, such as "task" to "Task", counts as a
            // change and is validated again.
            if (string.Equals(m_name, value, StringComparison.Ordinal))
                return;

            m_name = value;
            OnPropertyChanged(nameof(TraceInfo));
            // Validation, and with it the model write, runs before the Name notification, so the
            // parent page's handler for Name already sees the model updated.
            OnNameChanged();
            OnPropertyChanged(nameof(Name));
        }
    }

    private string m_description;

    private readonly ManagedObjectActionGenerator m_actionGeneratorDescription;

    public string Description
    {
        get => m_description;
        set
        {
            // Same ordinal check as Name: only a real text change reaches the model.
            if (string.Equals(m_description, value, StringComparison.Ordinal))
                return;

            m_description = value;
            OnDescriptionChanged();
            OnPropertyChanged(nameof(Description));
        }
    }

    private bool m_isHeader;

    private readonly ManagedObjectActionGenerator m_actionGeneratorIsHeader;

    /// <summary>
    /// Whether an item built from this type is a header
    /// (<see cref="IStructuredDocumentItemType.IsHeader"/>).
    /// </summary>
    public bool IsHeader
    {
        get => m_isHeader;
        set
        {
            if (m_isHeader == value)
                return;

            m_isHeader = value;
            OnIsHeaderChanged();
            OnPropertyChanged(nameof(IsHeader));
        }
    }

    private string m_nameValidationError;

    /// <summary>
    /// The reason the current <see cref="Name"/> is not acceptable, or
    /// <c>null</c> when it is valid. Raises <see cref="HighestIssueSeverity"/> to an error.
    /// </summary>
    public string NameValidationError
    {
        get => m_nameValidationError;
        private set
        {
            if (string.Equals(m_nameValidationError, value, StringComparison.Ordinal))
                return;

            m_nameValidationError = value;
            // Severity is notified because it depends on this value; ValidateName raises the same
            // notification again afterwards.
            OnPropertyChanged(nameof(HighestIssueSeverity));
            OnPropertyChanged(nameof(NameValidationError));
        }
    }

    public override EIssueSeverity? HighestIssueSeverity =>
        IssueSeverityHelper.GetHighestSeverity(
            base.HighestIssueSeverity,
            NameValidationError != null ? EIssueSeverity.Error : null);

    /// <summary>
    /// Gives the undo generators access by property name. An unknown name reads as null and is
    /// ignored on write. Writes go through the public setters, so undo and redo also run validation
    /// and update the model.
    /// </summary>
    object IUndoRedoManagedObject.this[string propertyName]
    {
        get
        {
            return propertyName switch
            {
                nameof(Name) => Name,
                nameof(Description) => Description,
                nameof(IsHeader) => IsHeader,
                _ => null
            };
        }
        set
        {
            switch (propertyName)
            {
                case nameof(Name):
                    Name = (string)value;
                    break;
                case nameof(Description):
                    Description = (string)value;
                    break;
                case nameof(IsHeader):
                    IsHeader = (bool)value;
                    break;
            }
        }
    }

    /// <summary>
    /// ParentEditionContext is set by the object initializer only after the constructor has run.
    /// While the constructor assigns Name, ValidateName therefore finds no parent page and compares
    /// against the document configuration's model names instead.
    /// </summary>
    internal static StructuredDocumentItemTypeConfigVM Create(IStructuredDocumentItemType model, IStructuredDocument document, IEditionContextContainer parentEditionContext)
    {
        return new StructuredDocumentItemTypeConfigVM(model, document)
        {
            ParentEditionContext = parentEditionContext
        };
    }

    private StructuredDocumentItemTypeConfigVM(IStructuredDocumentItemType model, IStructuredDocument document)
        : base(model)
    {
        m_document = document;
        // Unless the model name is null, this runs ValidateName; a valid model name with spaces
        // around it, such as " Task ", is written back to the model as "Task".
        Name = model.Name;
        // A null model description is shown as empty text, and OnDescriptionChanged turns empty
        // back into null, so the model keeps null.
        Description = model.Description ?? string.Empty;
        IsHeader = model.IsHeader;

        // The generators are created only after the three initial assignments, so those
        // assignments happen before any generator is attached.
        m_actionGeneratorName = new ManagedObjectActionGenerator(this, nameof(Name),
            _ => $"Rename item type '{Name}'");
        m_actionGeneratorDescription = new ManagedObjectActionGenerator(this, nameof(Description),
            _ => $"Edit item type '{Name}' description");
        m_actionGeneratorIsHeader = new ManagedObjectActionGenerator(this, nameof(IsHeader),
            _ => $"Edit item type '{Name}' header flag");
    }

    /// <summary>
    /// Item types allow an attribute's data type to be changed; the plan and conversion overrides
    /// below supply the document-wide work.
    /// </summary>
    internal override bool SupportsAttributeTypeChange => true;

    internal IStructuredDocumentItemType Model =>
        (IStructuredDocumentItemType)base.Model;

    protected override void Dispose(bool disposing)
    {
        // Only an explicit dispose releases the three generators; the base class is disposed in
        // either case.
        if (disposing)
        {
            m_actionGeneratorName?.Dispose();
            m_actionGeneratorDescription?.Dispose();
            m_actionGeneratorIsHeader?.Dispose();
        }

        base.Dispose(disposing);
    }

    internal void ValidateName()
    {
        // A null name is treated as empty and fails with the "needs a name" error.
        string trimmed = Name?.Trim() ?? string.Empty;

        // Prefers the parent page's live view-model names, which can include names that are
        // currently invalid; without that page, it uses the model names of the configuration,
        // leaving out this type's own model. For example, with siblings "Task" and "Note", the
        // name " task " fails as a duplicate of "task".
        var others = (ParentEditionContext as StructuredDocumentItemTypesConfigVM)?.OtherItemTypeNames(this)
            ?? m_document.Configuration.ItemTypes
                .Where(t => !ReferenceEquals(t, Model))
                .Select(t => t.Name);

        string error = null;
        if (trimmed.Length == 0)
            error = "The item type needs a name";
        else if (others.Any(n => string.Equals(n?.Trim(), trimmed, StringComparison.OrdinalIgnoreCase)))
            error = $"Another item type is already named '{trimmed}'";

        // Only a valid name reaches the model, and only when it differs, so an invalid edit leaves
        // the model on its last valid trimmed name.
        if (error == null && Model.Name != trimmed)
            Model.Name = trimmed;

        if (error != NameValidationError)
        {
            NameValidationError = error;
            OnPropertyChanged(nameof(HighestIssueSeverity));
        }
    }

    internal override bool AttributeHasData(AttributeDefinitionVM attributeDefinition)
    {
        // Data presence is checked across the whole document for this attribute's model
        // definition.
        return AttributeTypeConverter.HasData(m_document, attributeDefinition.Model);
    }

    /// <summary>
    /// Backfills missing/invalid values of an auto-id definition across the document's
    /// items and validates the rest. The returned result carries what is needed to revert it.
    /// </summary>
    public AutoIdBackfillResult BackfillAutoIds(IAttributeDefinition definition)
    {
        return StructuredDocumentAutoId.BackfillAndValidate(m_document, definition);
    }

    public void RevertAutoIdBackfill(AutoIdBackfillResult backfill)
    {
        // Only the recorded fills are undone; the rest of the backfill result is not used here.
        StructuredDocumentAutoId.RevertFills(backfill.Fills);
    }

    /// <summary>
    /// How many values of the attribute currently carry a validation status.
    /// </summary>
    public int CountInvalidValues(IAttributeDefinition definition)
    {
        // Values are matched by reference to the definition across all items of the document, and
        // a value counts when its validation status is not null.
        return m_document.Items
            .SelectMany(item => item.AttributeValues)
            .Count(value => ReferenceEquals(value.Definition, definition)
                            && value.ValueValidationStatus != null);
    }

    internal override IReadOnlyList<ISelectionAttributeValue> GetSelectionValues(ISelectionAttributeDefinition definition)
    {
        // The matching values are copied into a list, so later changes to the items do not change
        // the result.
        return m_document.Items
            .SelectMany(item => item.AttributeValues)
            .OfType<ISelectionAttributeValue>()
            .Where(value => ReferenceEquals(value.Definition, definition))
            .ToList();
    }

    internal override AttributeConversionPlan PlanAttributeTypeChange(
        AttributeDefinitionVM attributeDefinition, EAttributeDataType targetType)
    {
        return AttributeTypeConverter.Plan(m_document, attributeDefinition.Model, targetType);
    }

    internal override void FillConvertedValues(IAttributeDefinition newDefinition, AttributeConversionPlan plan)
    {
        AttributeTypeConverter.FillValues(m_document, newDefinition, plan);
    }

    protected override string TraceInfo => $"Name: {Name}, {base.TraceInfo}";

    private void OnNameChanged()
    {
        ValidateName();
    }

    private void OnIsHeaderChanged()
    {
        // The header flag is written into the model on every change; nothing is checked first.
        Model.IsHeader = IsHeader;
    }

    private void OnDescriptionChanged()
    {
        // Empty text is stored as null, so the model never holds an empty description.
        Model.Description =
            string.IsNullOrEmpty(Description) ? null : Description;
    }
}
