using PelteRa.Models.Projects;

namespace PelteRa.ViewModels.Services.Assessment;

public sealed partial class SaveReportDocumentTool
{
    /// <summary>
    /// The project folder the report documents are created in.
    /// </summary>
    private readonly IProjectItemContainer m_container;
}
