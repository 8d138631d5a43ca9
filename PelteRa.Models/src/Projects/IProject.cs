/*
 * A project is an item container; FILE_EXTENSION holds the project file's extension.
 */
namespace PelteRa.Models.Projects
{
    public interface IProject : IProjectItemContainer
    {
        public const string FILE_EXTENSION = ".ssproject";
    }
}
