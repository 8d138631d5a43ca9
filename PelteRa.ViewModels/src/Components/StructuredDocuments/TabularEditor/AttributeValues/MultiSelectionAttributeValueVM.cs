/*
 * Shows a multi-selection attribute as a list of chosen choices plus one checkbox option per
 * available choice, and keeps both in step with the model. Checking an option calls Toggle, which
 * rebuilds the whole selection and assigns SelectedChoices. That setter writes a new model value,
 * refreshes each option's check state and raises notifications. Model changes from elsewhere go
 * through OnModelPropertyChangedEvent, which ignores sets equal to the current one, so an edit
 * made here is not handled twice. Undo and redo are tied to SelectedChoices by a
 * ManagedObjectActionGenerator over this object's indexer.
 */
using System.Collections.Generic;

using PelteRa.Actions.Generic;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Values;
using PelteRa.Models.Common.Naming;

using Utilities.DotNet;
using Utilities.DotNet.UndoRedo.Generators;
using PelteRa.ViewModels.Common.Errors;
using Utilities.DotNet.UndoRedo;

namespace PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.AttributeValues;

/// <summary>
/// View model for multi-selection attribute values
/// </summary>
public sealed partial class MultiSelectionAttributeValueVM :
    SelectionAttributeValueVMBase,
    IUndoRedoManagedObject
{
    #region Readonly Fields

    private readonly ManagedObjectActionGenerator m_actionGenerator;
    private readonly List<SelectionChoiceOptionVM> m_options;

    #endregion


    #region Normal Fields

    /// <summary>
    /// Kept as its own list instead of being read from the model, so the setter and the model
    /// handler can tell a real change from a repeat.
    /// </summary>
    private IReadOnlyList<ISelectionChoice> m_selectedChoices;

    #endregion

    public IReadOnlyList<SelectionChoiceOptionVM> ChoiceOptions => m_options;

    public IReadOnlyList<ISelectionChoice> SelectedChoices
    {
        get => m_selectedChoices;
        set
        {
            // Compared as sets, so [B, A] against [A, B] counts as no change and nothing is
            // written to the model.
            if (SameSet(value, m_selectedChoices)) return;

            // The field is set before the model, so the model's change notification is seen as an
            // echo of this edit. The model receives a new value built by the definition.
            m_selectedChoices = value;
            Model.Value = Model.Definition.CreateValue(value);
            RefreshOptions();
            OnPropertyChanged(nameof(SelectedChoices));
            OnPropertyChanged(nameof(DisplayText));
        }
    }

    public string DisplayText =>
        string.Join(", ", m_selectedChoices.Select(c => c.Name));

    /// <summary>
    /// The property name is ignored: each undo or redo lands on SelectedChoices and then scrolls
    /// the value into view.
    /// </summary>
    object? IUndoRedoManagedObject.this[string propertyName]
    {
        get => SelectedChoices;
        set
        {
            SelectedChoices = (IReadOnlyList<ISelectionChoice>)value!;
            BringValueIntoView();
        }
    }

    #region Constructors

    internal MultiSelectionAttributeValueVM(ISelectionAttributeValue model) : base(model)
    {
        m_selectedChoices = model.Value.SelectedChoices.ToList();
        // Options are built once, in AvailableChoices order. Each starts checked when its choice
        // is in the initial selection and calls Toggle when flipped.
        m_options =
            [.. AvailableChoices.Select(c => new SelectionChoiceOptionVM(c, m_selectedChoices.Contains(c), Toggle))];

        m_actionGenerator = new(this, nameof(SelectedChoices), _ => $"Edit attribute '{Name}' value");

        UpdateValueValidation();
    }

    #endregion

    internal override string GetSearchText() => DisplayText;

    #region Protected Methods

    private protected override void OnModelPropertyChangedEvent(string propertyName)
    {
        if (propertyName != nameof(ISelectionAttributeValue.Value)) return;

        var newSet = Model.Value.SelectedChoices.ToList();
        if (SameSet(newSet, m_selectedChoices)) return;

        m_selectedChoices = newSet;
        RefreshOptions();
        OnPropertyChanged(nameof(SelectedChoices));
        OnPropertyChanged(nameof(DisplayText));
    }

    private protected override void SetValueError(DocumentErrorInfo errorInfo) =>
        ErrorManager.SetError(nameof(SelectedChoices), errorInfo);

    #endregion
    #region IDisposable Implementation

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            m_actionGenerator?.Dispose();
        }

        base.Dispose(disposing);
    }

    #endregion
    #region Private Methods

    private void Toggle(ISelectionChoice choice, bool selected)
    {
        // Rebuilds the selection in AvailableChoices order: the toggled choice takes the new flag
        // and every other choice keeps its current state. Example: with choices A, B, C and A
        // selected, checking C yields [A, C].
        SelectedChoices = AvailableChoices
            .Where(c => c == choice ? selected : m_selectedChoices.Contains(c))
            .ToList();
    }

    /// <summary>
    /// True when both lists hold the same choices, whatever their order.
    /// </summary>
    private static bool SameSet(IReadOnlyList<ISelectionChoice> first, IReadOnlyList<ISelectionChoice> second) =>
        new HashSet<ISelectionChoice>(first).SetEquals(second);

    private void RefreshOptions()
    {
        foreach (var opt in m_options)
            opt.Refresh(m_selectedChoices.Contains(opt.Choice));
    }

    #endregion
}
