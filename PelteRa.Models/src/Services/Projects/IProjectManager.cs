/*
 * Returns an optional project for a file path, taking a create flag.
 */
namespace PelteRa.Models.Services.Projects
{
    public interface IProjectManager
    {
        PelteRa.Models.Projects.IProject? NewProject(string filePath, bool create);
    }
}
