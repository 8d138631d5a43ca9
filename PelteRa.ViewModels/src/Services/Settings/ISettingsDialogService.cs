/*
 * Opens the settings dialog, with no arguments and no result.
 */
namespace PelteRa.ViewModels.Services.Settings;

public interface ISettingsDialogService
{
    void ShowSettings();
}
