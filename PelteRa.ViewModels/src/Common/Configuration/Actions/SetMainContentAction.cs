using Utilities.DotNet.UndoRedo;
using PelteRa.Actions;
using PelteRa.ViewModels.Common.Configuration.Attributes.Definitions;

namespace PelteRa.ViewModels.Common.Configuration.Actions;

/// <summary>
/// An action that saves a new main content attribute definition that will be set as the element type main content
/// </summary>
internal sealed class SetMainContentAction : IReleaseNotifiedUndoRedoAction
{
    #region Private members

    private readonly AttributeDefinitionVM m_newMainContent;
    private readonly AttributeDefinitionVM? m_oldMainContent;

    #endregion

    /// <summary>
    /// The name is read each time the description is asked for, so it follows a later rename.
    /// </summary>
    public string Description => "Mark " + m_newMainContent.Model.Name + " as main content";
    
    /// <summary>
    /// Creates a new instance of the <see cref="SetMainContentAction"/>
    /// </summary>
    /// <param name="newMainContent">The new main content to be set to the selected attribute</param>
    /// <param name="oldMainContent">The old main content to be overwritten</param>
    public SetMainContentAction(AttributeDefinitionVM newMainContent, AttributeDefinitionVM? oldMainContent)
    {
        m_newMainContent = newMainContent;
        m_oldMainContent = oldMainContent;
    }

    /// <see cref="IUndoRedoAction.Do" />
    public void Do()
    {
        // The old main content is cleared before the new one is set, so at most one definition is
        // flagged at a time.
        m_oldMainContent?.SetIsMainContent(false);
        m_newMainContent.SetIsMainContent(true);
    }

    /// <see cref="IUndoRedoAction.Undo" />
    public void Undo()
    {
        // Reverse order of Do: the new flag is cleared before the old one is restored.
        m_newMainContent.SetIsMainContent(false);
        m_oldMainContent?.SetIsMainContent(true);
    }
    
    /// <see cref="IUndoRedoAction.TryMerge" />
    public bool TryMerge(IUndoRedoAction action)
    {
        // Never merges, so each mark is its own undo step.
        return false;
    }

    /// <see cref="IReleaseNotifiedUndoRedoAction.OnReleased(bool)" />
    public void OnReleased(bool done)
    {
    }
}
