/*
 * Creates project objects for the project manager service, resolving a relative file path against
 * the current directory first.
 */
using System.IO;
using PelteRa.Models.Projects;
using PelteRa.Models.Projects.Implementation;
using Utilities.DotNet.Services;

namespace PelteRa.Models.Services.Projects.Implementation
{
	internal class ProjectManager : AutoRegisteredGlobalService<IProjectManager>, IProjectManager
	{
		IProject IProjectManager.NewProject(string filePath, bool create)
		{
			return new Project(Path.GetFullPath(filePath), create);
		}
	}
}
