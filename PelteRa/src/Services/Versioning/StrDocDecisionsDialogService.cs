/*
 * Shows the merge decisions window modally over the main window and returns the merge view model's
 * Apply result only if the user accepts.
 */
using System.Windows;
using Utilities.DotNet.Services;
using PelteRa.Dialogs.Versioning;
using PelteRa.ViewModels.Dialogs.Versioning;
using PelteRa.ViewModels.Services.Versioning;

namespace PelteRa.Services.Versioning
{
    internal sealed class StrDocDecisionsDialogService
        : AutoRegisteredGlobalService<IStrDocDecisionsDialogService>, IStrDocDecisionsDialogService
    {
        public string? ShowDecisions(StrDocMergeVM merge)
        {
            var window = new StrDocDecisionsWindow(merge)
            {
                Owner = Application.Current.MainWindow
            };

            bool? accepted = window.ShowDialog();
            // A false or null dialog result skips Apply entirely and returns null.
            return accepted == true ? merge.Apply() : null;
        }
    }
}
