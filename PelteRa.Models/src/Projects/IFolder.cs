namespace PelteRa.Models.Projects
{
    /// <summary>
    /// Folder in a project tree, holding files and subfolders.
    /// </summary>
    public interface IFolder : IProjectItemContainer
    {
    }
}
