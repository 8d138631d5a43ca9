using Utilities.DotNet.UndoRedo;
using PelteRa.Actions;
using PelteRa.ViewModels.Common.Configuration.Attributes.Definitions;
using PelteRa.ViewModels.Common.Configuration.Elements;

namespace PelteRa.ViewModels.Common.Configuration.Actions;

/// <summary>
/// Removes an <see cref="AttributeDefinitionVM"> attribute definition </see>
/// </summary>
internal sealed class RemoveAttributeDefinitionAction : IReleaseNotifiedUndoRedoAction
{
    #region Private members

    /// <summary>
    /// The same instance is removed and re-added, so undo restores the definition as it was, not a
    /// copy.
    /// </summary>
    private readonly AttributeDefinitionVM m_attributeDefinition;
    private readonly ElementTypeConfigVM m_elementType;

    #endregion
    
    public string Description => "Remove attribute definition";

    /// <summary>
    /// Creates a new instance of the <see cref="RemoveAttributeDefinitionAction"/>
    /// </summary>
    /// <param name="attributeDefinition">The attribute definition</param>
    /// <param name="elementType">The element type to which the attribute definition belongs</param>
    public RemoveAttributeDefinitionAction(AttributeDefinitionVM attributeDefinition, ElementTypeConfigVM elementType)
    {
        m_attributeDefinition = attributeDefinition;
        m_elementType = elementType;
    }

    /// <see cref="IUndoRedoAction.Do" />
    public void Do() => m_elementType.RemoveAttributeDefinition(m_attributeDefinition);

    /// <see cref="IUndoRedoAction.Undo" />
    public void Undo() => m_elementType.AddAttributeDefinition(m_attributeDefinition);

    /// <see cref="IReleaseNotifiedUndoRedoAction.OnReleased(bool)" />
    public void OnReleased(bool done)
    {
        // Disposed only when released in the done state, because after an undo the definition is
        // back in use.
        if (done)
            m_attributeDefinition.Dispose();
    }
}
