/*
 * Shows the baseline creation wizard modally over the application's main window and, once it
 * closes, returns the manifest held by the wizard view model.
 */
using Utilities.DotNet.Services;
using Utilities.DotNet.WPF.Services;

using PelteRa.Assessment.Core.Versioning; // Added for the manifest type
using PelteRa.Dialogs.Versioning;
using PelteRa.ViewModels.Dialogs.Versioning;
using PelteRa.ViewModels.Services.Versioning;

namespace PelteRa.Services.Versioning
{
    internal sealed class BaselineWizardDialogService
        : AutoRegisteredGlobalService<IBaselineWizardDialogService>, IBaselineWizardDialogService
    {
        public BaselineManifest? ShowBaselineWizard(CreateBaselineWizardVM wizard)
        {
            CreateBaselineWizardWindow dialog = new(wizard)
            {
                Owner = System.Windows.Application.Current.MainWindow
            };

            dialog.ShowDialog(); // Modal Dialog - blocks until closed

            // The dialog result is ignored, so the outcome rests only on what SealedManifest holds
            // at the moment the window closes.
            return wizard.SealedManifest; // Return whatever was produced
        }
    }
}
