using System.Windows;
using PelteRa.Dialogs.Sync;
using PelteRa.ViewModels.Dialogs.Sync;
using PelteRa.ViewModels.Services.Sync;
using Utilities.DotNet.Services;

namespace PelteRa.Services.Sync;

/// <summary>
/// Desktop implementation of <see cref="ISyncDialogService"/>. It lives in the executable because it
/// constructs a window; the dialog's view-model stays in the model assembly.
/// </summary>
internal sealed class SyncDialogService : AutoRegisteredGlobalService<ISyncDialogService>, ISyncDialogService
{
    public void ShowSync(string repoPath, Action? filesOnDiskChanged = null)
    {
        // The callback is handed to the view-model so it can report disk changes made by the sync.
        var window = new SyncWindow(new SyncDialogVM(repoPath) { FilesOnDiskChanged = filesOnDiskChanged })
        {
            // Owner set to the main window keeps the modal dialog on top of it and centred to it.
            Owner = Application.Current.MainWindow,
        };

        // Blocks until the dialog closes.
        window.ShowDialog();
    }
}
