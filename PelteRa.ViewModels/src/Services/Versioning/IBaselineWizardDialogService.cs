using PelteRa.Assessment.Core.Versioning;
using PelteRa.ViewModels.Dialogs.Versioning;

namespace PelteRa.ViewModels.Services.Versioning;

/// <summary>
/// The caller builds the wizard view model and passes it in.
/// </summary>
public interface IBaselineWizardDialogService
{
    /// <returns>The freshly minted baseline manifest, or null when cancelled.</returns>
    BaselineManifest? ShowBaselineWizard(CreateBaselineWizardVM wizard);
}
