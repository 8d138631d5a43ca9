using Utilities.DotNet.UndoRedo;
using PelteRa.Actions;
using PelteRa.ViewModels.Common.Configuration.Attributes.Definitions;

namespace PelteRa.ViewModels.Common.Configuration.Actions;

/// <summary>
/// An action that sets an already saved main content attribute definition to be not main content anymore
/// </summary>
internal sealed class UnsetMainContentAction : IReleaseNotifiedUndoRedoAction
{
    #region Private members

    private readonly AttributeDefinitionVM m_oldMainContent;

    #endregion

    /// <summary>
    /// The name is read each time the description is asked for.
    /// </summary>
    public string Description => "Unmark " + m_oldMainContent.Model.Name + " as main content";
    
    /// <summary>
    /// Creates a new instance of the <see cref="UnsetMainContentAction"/>
    /// </summary>
    /// <param name="oldMainContent">The old main content to be unset</param>
    public UnsetMainContentAction(AttributeDefinitionVM oldMainContent)
    {
        m_oldMainContent = oldMainContent;
    }

    /// <see cref="IUndoRedoAction.Do" />
    public void Do() => m_oldMainContent.SetIsMainContent(false);

    /// <see cref="IUndoRedoAction.Undo" />
    public void Undo() => m_oldMainContent.SetIsMainContent(true);

    /// <see cref="IUndoRedoAction.TryMerge" />
    public bool TryMerge(IUndoRedoAction action)
    {
        // Never merges, so each unmark is its own undo step.
        return false;
    }

    /// <see cref="IReleaseNotifiedUndoRedoAction.OnReleased(bool)" />
    public void OnReleased(bool done)
    {
    }
}
