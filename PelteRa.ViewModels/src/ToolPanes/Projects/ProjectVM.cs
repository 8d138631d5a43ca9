/*
 * View model for the project node of the tree. It is built only through Create and binds its Git
 * update command when constructed.
 */
using Utilities.DotNet.UndoRedo;
using Utilities.DotNet.WPF.Commands;

using IProject = PelteRa.Models.Projects.IProject;


namespace PelteRa.ViewModels.ToolPanes.Projects;

/// <summary>
/// VM of <see cref="IProject"/>.
/// </summary>
public sealed class ProjectVM : ProjectItemContainerVM
{
    /// <inheritdoc />
    public override string DisplayedName => $"Project '{Name}'";


	/// <inheritdoc />
	public override ProjectItemVM.EType Type => ProjectItemVM.EType.Project;


	/// <inheritdoc />
	public override int Group => 0;



	#region Creation / Destructors

	/// <summary>
	/// Returns a new instance.
	/// </summary>
	internal static ProjectVM Create(IProject modelItem, WorkspaceVM workspace, IUndoRedoActionManager actionManager)
	{
		return new ProjectVM(modelItem, workspace, actionManager);
	}

	#endregion

	#region Ctor

	/// <summary>
	/// Private, so instances come only from the static Create method.
	/// </summary>
	private ProjectVM(IProject modelItem, WorkspaceVM workspace, IUndoRedoActionManager actionManager)
		: base(modelItem, null, workspace, actionManager, false)
	{
		// Binds GitUpdateCommand to OnGitUpdate after the base constructor has run.
		GitUpdateCommand = new DelegateCommand(OnGitUpdate);
	}

	#endregion
}
