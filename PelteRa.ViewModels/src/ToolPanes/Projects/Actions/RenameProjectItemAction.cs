using PelteRa.ViewModels.Services.Versioning;

using Utilities.DotNet;
using Utilities.DotNet.UndoRedo;

namespace PelteRa.ViewModels.ToolPanes.Projects.Actions;

/// <summary>
/// <see cref="ProjectItemLeafVM"/> rename <see cref="IUndoRedoAction"/>.
/// </summary>
internal class RenameProjectItemAction : IUndoRedoAction
{
	#region Fields

	private readonly ProjectItemVM m_item;

	private readonly string m_oldName;
	private readonly string m_newName;

	#endregion


	/// <inheritdoc />
	public string Description => $"Rename '{m_oldName}' to '{m_newName}'";


	#region Ctor

	/// <summary>
	/// Ctor.
	/// </summary>
	public RenameProjectItemAction(ProjectItemVM item, string newName)
	{
		m_item = item;

		// Both names are captured at construction, so repeated Do/Undo cycles swap between fixed
		// values.
		m_oldName = item.Name;
		m_newName = newName;
	}

	#endregion


	/// <inheritdoc />
	public void Do()
	{
		// Selection after action to ensure refresh
		var oldRel = m_item.ModelItem!.ProjectRelativePath;
		m_item.Name = m_newName;
		LifecycleRelocation.AfterMove(m_item, oldRel, m_item.ModelItem!.ProjectRelativePath);
		// Selection comes last so the refreshed tree selects the item under its final name.
		m_item.IsSelected = true;
	}


	/// <inheritdoc />
	public void Undo()
	{
		// Selection after action to ensure refresh
		var oldRel = m_item.ModelItem!.ProjectRelativePath;
		m_item.Name = m_oldName;
		LifecycleRelocation.AfterMove(m_item, oldRel, m_item.ModelItem!.ProjectRelativePath);
		m_item.IsSelected = true;
	}
}
