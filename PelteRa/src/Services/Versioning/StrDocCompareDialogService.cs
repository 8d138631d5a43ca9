/*
 * Opens a modal side-by-side comparison of two documents given as XML strings, each with its own
 * label and path, owned by the application's main window; nothing is returned to the caller.
 */
using System.Windows;
using Utilities.DotNet.Services;
using PelteRa.Dialogs.Versioning;
using PelteRa.ViewModels.Dialogs.Versioning;
using PelteRa.ViewModels.Services.Versioning;

namespace PelteRa.Services.Versioning
{
    internal sealed class StrDocCompareDialogService
        : AutoRegisteredGlobalService<IStrDocCompareDialogService>, IStrDocCompareDialogService
    {
        public void ShowCompare(string leftXml, string leftLabel, string leftPath,
                                string rightXml, string rightLabel, string rightPath)
        {
            var window = new StrDocCompareWindow(
                new StrDocSideBySideVM(leftXml, leftLabel, leftPath, rightXml, rightLabel, rightPath))
            {
                Owner = Application.Current.MainWindow
            };
            // Blocks until the user closes the comparison window.
            window.ShowDialog();
        }
    }
}
