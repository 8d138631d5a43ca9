using PelteRa.ViewModels.Services.Versioning;

using Utilities.DotNet;
using Utilities.DotNet.UndoRedo;

namespace PelteRa.ViewModels.ToolPanes.Projects.Actions;

/// <summary>
/// <see cref="ProjectItemLeafVM"/> move <see cref="IUndoRedoAction"/>.
/// </summary>
internal class MoveProjectItemAction : IUndoRedoAction
{
	#region Fields

	private readonly ProjectItemVM m_item;
	private readonly ProjectItemContainerVM m_oldContainer;
	private readonly ProjectItemContainerVM m_newContainer;

	private readonly string m_itemName;

	#endregion


	/// <inheritdoc />
	public string Description => $"Move '{m_itemName}'";


	#region Ctor

	/// <summary>
	/// Ctor.
	/// </summary>
	public MoveProjectItemAction(ProjectItemVM item, ProjectItemContainerVM newContainer)
	{
		m_item = item;
		m_oldContainer = item.Container!;
		m_newContainer = newContainer;
		m_itemName = item.Name;
	}

	#endregion


	/// <inheritdoc />
	public void Do()
	{
		// Selection after and before action to ensure refresh
		m_item.IsSelected = true;

		// The relative path must be read before the container changes, because it is derived from
		// the item's current position.
		var oldRel = m_item.ModelItem!.ProjectRelativePath;
		m_item.Container = m_newContainer;

		// Relocation receives both the old and the new relative paths once the container has
		// changed.
		LifecycleRelocation.AfterMove(m_item, oldRel, m_item.ModelItem!.ProjectRelativePath);
	}


	/// <inheritdoc />
	public void Undo()
	{
		// Selection after and before action to ensure refresh
		m_item.IsSelected = true;

		// The path is captured before moving back; Undo is Do with the containers swapped.
		var oldRel = m_item.ModelItem!.ProjectRelativePath;
		m_item.Container = m_oldContainer;

		LifecycleRelocation.AfterMove(m_item, oldRel, m_item.ModelItem!.ProjectRelativePath);
	}
}
