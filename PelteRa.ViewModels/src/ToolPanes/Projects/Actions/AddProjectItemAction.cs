/*
 * Undo/redo action for an item added to the project. Undo moves the item's file to the recycle bin
 * and detaches the item from its container. Do restores the file through the handle Undo kept and
 * reattaches the item, so Do expects an Undo before it.
 */
using PelteRa.Services.Filesystem;

using Utilities.DotNet;
using Utilities.DotNet.Services;
using Utilities.DotNet.UndoRedo;


namespace PelteRa.ViewModels.ToolPanes.Projects.Actions;

/// <summary>
/// <see cref="ProjectItemLeafVM"/> add <see cref="IUndoRedoAction"/>.
/// </summary>
internal class AddProjectItemAction : IReleaseNotifiedUndoRedoAction
{
	#region Fields

	private readonly ProjectItemVM m_item;
	/// <summary>
	/// Captured at construction because Undo sets Container to null, and Do reattaches the item
	/// here.
	/// </summary>
	private readonly ProjectItemContainerVM m_container;

	private IRecycleBinItemHandle? m_recycleBinItemHandle;

	private readonly string m_itemTypeDescription;

	#endregion


	/// <inheritdoc />
	public string Description => $"Add {m_itemTypeDescription}";


	#region Ctor

	/// <summary>
	/// Ctor.
	/// </summary>
	public AddProjectItemAction(ProjectItemVM item, string itemTypeDescription)
	{
		m_item = item;
		m_container = item.Container!;
		m_itemTypeDescription = itemTypeDescription;
	}

	#endregion


	/// <inheritdoc />
	public void Do()
	{
		var recycleBin = ServiceProvider.GetGlobalService<IRecycleBinManager>()!;
		recycleBin.Restore(m_recycleBinItemHandle!);
		m_recycleBinItemHandle = null;
		m_item.Container = m_container;
		m_item.IsSelected = true;
	}


	/// <inheritdoc />
	public void Undo()
	{
		var recycleBin = ServiceProvider.GetGlobalService<IRecycleBinManager>();
		m_recycleBinItemHandle = recycleBin?.Delete(m_item.FullPath);

		// Selection after and before action to ensure refresh
		m_item.IsSelected = true;
		m_item.Container = null;
		m_item.IsSelected = false;
	}


	/// <inheritdoc />
	public void OnReleased(bool done)
	{
		// When released while undone, the item is detached and its file is in the recycle bin, so
		// its view model is disposed.
		if (!done)
			m_item.Dispose();
	}
}
