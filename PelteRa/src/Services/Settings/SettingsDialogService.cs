using System.Windows;
using PelteRa.Dialogs.Settings;
using PelteRa.ViewModels.Services.Settings;
using Utilities.DotNet.Services;

namespace PelteRa.Services.Settings;

/// <summary>
/// Desktop implementation of <see cref="ISettingsDialogService"/>. It lives in the executable because it
/// constructs a window; the dialog's view-model stays in the model assembly.
/// </summary>
internal sealed class SettingsDialogService : AutoRegisteredGlobalService<ISettingsDialogService>, ISettingsDialogService
{
    public void ShowSettings()
    {
        // The null-conditional lets this run without an application; the window is then unowned.
        var window = new SettingsWindow
        {
            Owner = Application.Current?.MainWindow,
        };

        // Modal: returns only when the settings window is closed.
        window.ShowDialog();
    }
}
