/*
 * The dialog is created with the existing view configurations and an optional title. After
 * ShowDialog it exposes the entered view name and description and the default and private flags.
 */
using PelteRa.ViewModels.Common.Configuration.Views;

namespace PelteRa.Services.GridViewColumns;

public interface IViewConfigurationSaveDialogCreator
{
    IViewConfigurationSaveDialog CreateDialog(IEnumerable<IViewConfigurationVM> existingViewConfigurations, string? title = null);
}

public interface IViewConfigurationSaveDialog
{
    bool? ShowDialog();

    string ViewName { get; }

    string ViewDescription { get; }

    bool IsDefault { get; }

    bool IsPrivate { get; }
}
