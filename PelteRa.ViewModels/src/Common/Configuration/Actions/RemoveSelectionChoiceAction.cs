using Utilities.DotNet.Assertions;
using System;
using System.Collections.Generic;
using System.Linq;
using Utilities.DotNet.Collections;
using Utilities.DotNet.UndoRedo;
using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Values;
using PelteRa.ViewModels.Common.Configuration.Attributes.Datatypes;

namespace PelteRa.ViewModels.Common.Configuration.Actions;

/// <summary>
/// An action that removes a <see cref="SelectionChoiceVM">selection choice</see> from its owning
/// <see cref="SelectionAttributeDatatypeVM">datatype</see>, and cleans up every value carrying it.
/// </summary>
internal sealed class RemoveSelectionChoiceAction : IReleaseNotifiedUndoRedoAction
{
    #region Private members

    /// <summary>The selection choice the action will remove.</summary>
    private readonly SelectionChoiceVM m_selectionChoice;
    
    /// <summary>
    /// The choice added to each cleaned up value in place of the removed one, or null.
    /// </summary>
    private readonly ISelectionChoice? m_replacement;
    
    /// <summary>The datatype the choice is being removed from.</summary>
    private readonly SelectionAttributeDatatypeVM m_datatype;
    
    /// <summary>The attribute definition, whose initial value may be cleaned up.</summary>
    private readonly ISelectionAttributeDefinition? m_definition;
    
    /// <summary>The attribute values that may carry the removed choice.</summary>
    private readonly IReadOnlyList<ISelectionAttributeValue> m_values;
    
    /// <summary>True once the previous values and the previous initial value have been captured.</summary>
    private bool m_captured;
    
    /// <summary>
    /// The initial value of the definition before the removal,
    /// or null when the definition was not configured for the removed choice.
    /// </summary>
    private ISelectionValue? m_previousInitialValue;
    
    /// <summary>The number of attribute values a single execution of the action modifies.</summary>
    public int AffectedValueCount => m_previousValues.Count;

    /// <summary>
    /// The values before they are cleaned up, captured the first time the action is executed.
    /// It stays empty until then.
    /// </summary>
    private List<(ISelectionAttributeValue Attribute, ISelectionValue Value)> m_previousValues = new();

    #endregion

    /// <summary>
    /// The description of the action
    /// </summary>
    public string Description => "Remove selection choice";

    /// <summary>
    /// Creates a new instance of the <see cref="RemoveSelectionChoiceAction"/>
    /// </summary>
    /// <param name="selectionChoice">The selection choice to be removed.</param>
    /// <param name="datatype">The datatype the selection choice be removed from.</param>
    /// <param name="definition">The attribute definition, whose initial value may be cleaned up.</param>
    /// <param name="values">The attribute values cleaned up.</param>
    /// <param name="replacement">
    /// An optional choice that takes the place of the removed one in each cleaned up value.
    /// </param>
    public RemoveSelectionChoiceAction(
        SelectionChoiceVM selectionChoice,
        SelectionAttributeDatatypeVM datatype,
        ISelectionAttributeDefinition? definition,
        IReadOnlyList<ISelectionAttributeValue> values,
        ISelectionChoice? replacement = null)
    {
        m_selectionChoice = selectionChoice;
        m_datatype = datatype;
        m_definition = definition;
        m_values = values;
        m_replacement = replacement;
    }

    /// <summary>
    /// Capture the previous values and the previous initial value of the definition the first time it is called.
    /// All the other times the captured values are used again to clean up the data.
    /// </summary>
    public void Do()
    {   
        var choice = m_selectionChoice.Model;
 
        // Capture the values only the first time, so that a redo works on the same values as the first execution.
        if (!m_captured)
        {
            // Only values that actually carry the choice are recorded, so AffectedValueCount is
            // zero when no value uses it.
            m_previousValues = m_values
                .Where(value => value.Value.SelectedChoices.Contains(choice))
                .Select(value => (value, value.Value))
                .ToList();
 
            // The initial value is recorded only when it holds the choice; otherwise it stays null
            // and Do and Undo leave it alone.
            if (m_definition is not null && m_definition.InitialValue.SelectedChoices.Contains(choice))
            {
                m_previousInitialValue = m_definition.InitialValue;
            }
            m_captured = true;
        }

        // Remove this particular instance from every value.
        foreach (var (attributeValue, previous) in m_previousValues)
        {
            // A new value is created from the recorded previous value, not from the current one,
            // so every redo yields the same result.
            attributeValue.Value = attributeValue.Definition.CreateValue(Without(previous, choice));
        }
        
        // Clean the definition's initial value too. Else it would keep pointing at a removed choice.
        if (m_previousInitialValue is not null)
        {
            // The definition is not null here because the previous initial value is only recorded
            // when it was.
            m_definition!.InitialValue = m_definition.CreateValue(Without(m_previousInitialValue, choice));
        }

        // The choice is removed last, after every value has stopped referring to it.
        m_datatype.RemoveSelectionChoice(m_selectionChoice);
    }

    /// <summary>
    /// Re-adds the choice, restores the initial value and puts back the exact previous values.
    /// Restoring the values is requisite, therfore a plain re-creation was not enough.
    /// </summary>
    public void Undo()
    {
        // The choice is re-added first, so the restored values refer to a choice that the datatype
        // holds again.
        m_datatype.AddSelectionChoice(m_selectionChoice);
 
        if (m_previousInitialValue is not null)
        {
            m_definition!.InitialValue = m_previousInitialValue;
        }
 
        foreach (var (attributeValue, previous) in m_previousValues)
        {
            // The recorded original value objects go back, not rebuilt copies.
            attributeValue.Value = previous;
        }
    }

    /// <summary>
    /// Disposed only when released in the done state; after an undo the choice belongs to the
    /// datatype again.
    /// </summary>
    public void OnReleased(bool done)
    {
        if (done)
        {
            m_selectionChoice.Dispose();
        }
    }

    /// <summary>
    /// Gets a copy of the passed in value without the passed in selection choice.
    /// </summary>
    /// <param name="previous">The previous selection values</param>
    /// <param name="removed">The selected choice to be removed</param>
    /// <returns>A new copy of the passed in value without the passed in selection choice. </returns>
    private List<ISelectionChoice> Without(ISelectionValue previous, ISelectionChoice removed)
    {
        // For example, with selected A, B and removed A and replacement C, the result is B, C; if
        // C was already selected it is not added twice.
        var choices = previous.SelectedChoices
            .Where(choice => choice != removed)
            .ToList();

        if (m_replacement is not null && !choices.Contains(m_replacement))
        {
            choices.Add(m_replacement);
        }

        return choices;
    }
}
