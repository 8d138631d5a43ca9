/*
 * Undo/redo action that deletes an item. Do sends the item's file to the recycle bin and detaches
 * the item. Undo restores the file through the kept handle and reattaches the item to the
 * container captured at construction.
 */
using PelteRa.Services.Filesystem;

using Utilities.DotNet;
using Utilities.DotNet.Services;
using Utilities.DotNet.UndoRedo;


namespace PelteRa.ViewModels.ToolPanes.Projects.Actions;

/// <summary>
/// <see cref="ProjectItemLeafVM"/> delete <see cref="IUndoRedoAction"/>.
/// </summary>
internal class DeleteProjectItemAction : IReleaseNotifiedUndoRedoAction
{
	#region Fields

	private readonly ProjectItemVM m_item;
	private readonly ProjectItemContainerVM m_container;

	private IRecycleBinItemHandle? m_recycleBinItemHandle;

	private readonly string m_itemName;

	#endregion


	/// <inheritdoc />
	public string Description => $"Delete '{m_itemName}'";


	#region Ctor

	/// <summary>
	/// Ctor.
	/// </summary>
	public DeleteProjectItemAction(ProjectItemVM item)
	{
		m_item = item;
		m_container = item.Container!;
		m_itemName = item.Name;
	}

	#endregion


	/// <inheritdoc />
	public void Do()
	{
		var recycleBin = ServiceProvider.GetGlobalService<IRecycleBinManager>();
		// The handle is kept for Undo. If no recycle bin service is registered, it stays null.
		m_recycleBinItemHandle = recycleBin?.Delete(m_item.FullPath);

		// Selection after and before action to ensure refresh
		m_item.IsSelected = true;
		m_item.Container = null;
		m_item.IsSelected = false;
	}


	/// <inheritdoc />
	public void Undo()
	{
		var recycleBin = ServiceProvider.GetGlobalService<IRecycleBinManager>()!;
		recycleBin.Restore(m_recycleBinItemHandle!);
		m_recycleBinItemHandle = null;
		m_item.Container = m_container;
		m_item.IsSelected = true;
	}


	/// <inheritdoc />
	public void OnReleased(bool done)
	{
		// Disposed only when released in the done state, where the item is deleted. Released while
		// undone, the item is back in the tree.
		if (done)
			m_item.Dispose();
	}
}
