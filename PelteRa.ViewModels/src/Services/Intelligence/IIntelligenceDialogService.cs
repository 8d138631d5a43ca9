using PelteRa.Models.Projects;

namespace PelteRa.ViewModels.Services.Intelligence;

/// <summary>
/// Service for showing the intelligent sources prototype dialog.
/// </summary>
public interface IIntelligenceDialogService
{
    /// <summary>Opens the dialog listing the project's components with offline enrichment and CRA reports.</summary>
    void Show(IProject project);
}
