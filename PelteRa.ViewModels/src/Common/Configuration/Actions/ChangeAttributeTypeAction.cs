using System;
using Utilities.DotNet.Assertions;
using Utilities.DotNet.UndoRedo;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.ViewModels.Common.Configuration.Attributes.Definitions;
using PelteRa.ViewModels.Common.Configuration.Elements;

namespace PelteRa.ViewModels.Common.Configuration.Actions;

/// <summary>
/// An action that saves the data for converting an existing <see cref="AttributeDefinitionVM">attribute definition</see> to a new 
/// attribute type
/// </summary>
internal sealed class ChangeAttributeTypeAction : IReleaseNotifiedUndoRedoAction
{
    #region Private members

    /// <summary>The attribute definition before the action to change the type</summary>
    private readonly AttributeDefinitionVM m_oldAttributeDefinition;

    /// <summary>The plan proposed by the user to convert the attribute values from the definition to the new type</summary>
    private readonly AttributeConversionPlan m_plan;

    /// <summary>The parent element type of the attribute definition</summary>
    private readonly ElementTypeConfigVM m_elementType;
    
    /// <summary>The attribute definition after the action to change the type.</summary>
    private AttributeDefinitionVM? m_newAttributeDefinition;

    #endregion

    /// <summary>
    /// Returns the description of the action
    /// </summary>
    public string Description => "Change attribute type";

    /// <summary>
    /// Creates a new instance of the <see cref="ChangeAttributeTypeAction"/>
    /// </summary>
    /// <param name="attributeDefinition">The attribute definition</param>
    /// <param name="plan">
    /// The plan for the conversion process.
    /// </param>
    /// <param name="elementType">The element type to which the attribute definition belongs</param>
    public ChangeAttributeTypeAction(AttributeDefinitionVM attributeDefinition, AttributeConversionPlan plan, ElementTypeConfigVM elementType)

    {
        // Save info about what is going to change.
        m_oldAttributeDefinition = attributeDefinition;
        m_plan = plan;
        m_elementType = elementType;
    }

    /// <summary>
    /// Changes the attribute type.
    /// Creates a conversion to the new attribute type matching to the chosen plan
    /// </summary>
    public void Do()
    {
        // The old definition is taken off before the new one is added, so the element type never
        // holds both at once.
        m_elementType.RemoveAttributeDefinition(m_oldAttributeDefinition);

        // Check whether the new attribute definition has been saved.
        if (m_newAttributeDefinition == null)
        {
            // The attribute has been never saved. Convert it to the new type for the first time, and save it.
            IAttributeDefinition newAttributeDefinition = AttributeTypeConverter.CreateConvertedDefinition(m_elementType.Model, m_oldAttributeDefinition.Model, m_plan);
            // Built only on the first Do; a redo re-adds this same instance so later edits that
            // reference it stay valid.
            m_newAttributeDefinition = AttributeDefinitionVM.Create(newAttributeDefinition, m_elementType);
            m_elementType.AddAttributeDefinition(m_newAttributeDefinition);

            // Runs after the new definition is added, and only on the first Do, so converted
            // values are filled exactly once.
            m_elementType.FillConvertedValues(newAttributeDefinition, m_plan);
        }
        else
        {
            // The attribute has been saved. Reuse the existing conversion.
            m_elementType.AddAttributeDefinition(m_newAttributeDefinition);
        }
    }

    /// <summary>
    /// Discards the new attribute and undoes its type conversion.
    /// The old attribute definition object gets back re-added
    /// </summary>    
    public void Undo()
    {
        // Undo always follows a Do, so the new definition is set here even though the field is
        // nullable.
        m_elementType.RemoveAttributeDefinition(m_newAttributeDefinition);
        m_elementType.AddAttributeDefinition(m_oldAttributeDefinition);
    }

    /// <see cref="IReleaseNotifiedUndoRedoAction.OnReleased(bool)"/>
    public void OnReleased(bool done)
    {
        // When released in the done state the old definition can no longer come back; otherwise
        // the new one never will, so only that one is disposed.
        var loser = done ? m_oldAttributeDefinition : m_newAttributeDefinition;
        loser?.Dispose();
    }
}
