using System.Windows;
using PelteRa.ViewModels.Dialogs.FileDiff;
using PelteRa.ViewModels.Services.FileDiff;
using Utilities.DotNet.Services;

namespace PelteRa.Dialogs.FileDiff;

/// <summary>
/// Desktop implementation of <see cref="IFileDiffDialogService"/>: shows two versions of a file side
/// by side, modal over the main window.
/// </summary>
internal sealed class FileDiffDialogService : AutoRegisteredGlobalService<IFileDiffDialogService>, IFileDiffDialogService
{
    public void ShowFileDiff(string headerA, string contentA, string headerB, string contentB, string fileName, bool isStrdoc)
    {
        var window = new FileDiffWindow(new FileDiffVM(headerA, contentA, headerB, contentB, fileName, isStrdoc))
        {
            Owner = Application.Current.MainWindow,
        };

        window.ShowDialog();
    }
}
