using System;
using System.Collections.Generic;
using System.Linq;
using Utilities.DotNet.UndoRedo;
using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Values;
using PelteRa.ViewModels.Common.Configuration.Attributes.Definitions;
using PelteRa.ViewModels.Common.Configuration.Elements;

namespace PelteRa.ViewModels.Common.Configuration.Actions;

/// <summary>
/// An action that toggles whether a selection attribute definition gets single or multi selection.
/// </summary>
internal sealed class SetMultiSelectionAction : IReleaseNotifiedUndoRedoAction
{
    #region Private members

    private readonly ElementTypeConfigVM m_elementType;
    private readonly bool m_multiSelection;

    /// <summary>
    /// The defintion. If this action gets undone and done again, a new VM has to be created
    /// and his instance has to be stored in this field, which contains the most recent definition.
    /// </summary>
    private SelectionAttributeDefinitionVMBase m_current;
    
    /// <summary>All the definitions replaced by the action.</summary>
    private readonly List<AttributeDefinitionVM> m_retired = new();

    /// <summary>Restores the values as they were before the most recent Do.</summary>
    private readonly List<Action> m_restoreValues = new();

    #endregion

    /// <summary>
    /// The text follows the direction of Do; Undo performs the opposite switch under the same
    /// description.
    /// </summary>
    public string Description => m_multiSelection ? "Allow multiple selection" : "Single selection";

    /// <summary>
    /// Creates a new instance of the <see cref="SetMultiSelectionAction"/>
    /// </summary>
    /// <param name="definition">The attribute definition</param>
    /// <param name="elementType">The element type to which the attribute definition belongs</param>
    /// <param name="multiSelection">True to switch to multi selection, false to single selection</param>
    public SetMultiSelectionAction(SelectionAttributeDefinitionVMBase definition, ElementTypeConfigVM elementType, bool multiSelection)
    {
        m_current = definition;
        m_elementType = elementType;
        m_multiSelection = multiSelection;
    }
    
    /// <see cref="IUndoRedoAction.Do" />
    public void Do()
    {
        m_restoreValues.Clear();
        foreach (var selectionValue in m_elementType.GetSelectionValues((ISelectionAttributeDefinition)m_current.Model))
        {
            var saved = selectionValue.Value;
            m_restoreValues.Add(() => selectionValue.Value = saved);
        }
        Switch(m_multiSelection);
    }

    /// <see cref="IUndoRedoAction.Undo" />
    public void Undo()
    {
        Switch(!m_multiSelection);
        foreach (var restore in m_restoreValues)
        {
            restore();
        }
    }
    
    /// <see cref="IReleaseNotifiedUndoRedoAction.OnReleased(bool)" />
    public void OnReleased(bool done)
    {
        // All replaced view models are disposed whatever the done state, since each Switch builds
        // a fresh one and the live one is m_current.
        foreach (var retired in m_retired)
        {
            retired.Dispose();
        }
        // Cleared so a second release does not dispose them again.
        m_retired.Clear();
    }

    /// <summary>
    /// Normalizes the values for the definition passed in.
    /// When the definition allows a single selection only, just the first selected choice of each value is kept.
    /// </summary>
    /// <param name="definition">The definition of the values</param>
    /// <param name="values">The values</param>
    public static void ConvertValues(ISelectionAttributeDefinition definition, IEnumerable<ISelectionAttributeValue> values)
    {
        foreach (var selectionValue in values)
        {
            // For example, selected A, B, C under single selection becomes just A; under multiple
            // selection all are kept, though a new value is still created.
            var choices = !definition.IsMultiSelection
                ? selectionValue.Value.SelectedChoices.Take(1)
                : selectionValue.Value.SelectedChoices;

            selectionValue.Value = definition.CreateValue(choices.ToList());
        }
    }

    private void Switch(bool multiSelection)
    {
        var model = (ISelectionAttributeDefinition)m_current.Model;
        model.SetMultiSelection(multiSelection);
        // The model flag is set before converting, because ConvertValues reads IsMultiSelection
        // from the model.
        ConvertValues(model, m_elementType.GetSelectionValues(model));
 
        // A new view model is built for the changed model rather than reusing the old one, also on
        // every Undo and redo.
        var replacement = (SelectionAttributeDefinitionVMBase)AttributeDefinitionVM.Create(model, m_elementType);
        m_elementType.ReplaceAttributeDefinitionVM(m_current, replacement);
        // The old view model is kept, not disposed, until the action is released.
        m_retired.Add(m_current);
        m_current = replacement;
    }
}
