/*
 * Undo/redo action that renames an item and moves it to another container in one step. Each
 * direction reads the relative path before changing anything, then passes the old and new paths to
 * LifecycleRelocation.AfterMove.
 */
using PelteRa.ViewModels.Services.Versioning;

using Utilities.DotNet;
using Utilities.DotNet.UndoRedo;

namespace PelteRa.ViewModels.ToolPanes.Projects.Actions;

/// <summary>
/// <see cref="ProjectItemLeafVM"/> move <see cref="IUndoRedoAction"/>.
/// </summary>
internal class RenameAndMoveProjectItemAction : IUndoRedoAction
{
	#region Fields

	private readonly ProjectItemVM m_item;
	private readonly ProjectItemContainerVM m_oldContainer;
	private readonly ProjectItemContainerVM m_newContainer;

	private readonly string m_oldName;
	private readonly string m_newName;

	#endregion


	/// <inheritdoc />
	public string Description => $"Move '{m_oldName}' as '{m_newName}'";


	#region Ctor

	/// <summary>
	/// Ctor.
	/// </summary>
	public RenameAndMoveProjectItemAction(ProjectItemVM item, string newName, ProjectItemContainerVM newContainer)
	{
		m_item = item;
		m_oldContainer = item.Container!;
		m_newContainer = newContainer;

		// Both names are kept so Undo can restore the old name and Description can show both.
		m_oldName = item.Name;
		m_newName = newName;
	}

	#endregion


	/// <inheritdoc />
	public void Do()
	{
		// Selection after and before action to ensure refresh
		m_item.IsSelected = true;

		// Read before Name and Container change, since afterwards the property gives the new path.
		var oldRel = m_item.ModelItem!.ProjectRelativePath;
		m_item.Name = m_newName;
		m_item.Container = m_newContainer;
		LifecycleRelocation.AfterMove(m_item, oldRel, m_item.ModelItem!.ProjectRelativePath);
	}


	/// <inheritdoc />
	public void Undo()
	{
		// Selection after and before action to ensure refresh
		m_item.IsSelected = true;

		var oldRel = m_item.ModelItem!.ProjectRelativePath;
		// Undo applies the steps in the reverse order of Do: container first, then name.
		m_item.Container = m_oldContainer;
		m_item.Name = m_oldName;
		LifecycleRelocation.AfterMove(m_item, oldRel, m_item.ModelItem!.ProjectRelativePath);
	}
}
