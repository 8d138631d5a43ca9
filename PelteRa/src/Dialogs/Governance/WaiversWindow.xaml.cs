using System.Windows;

using PelteRa.ViewModels.Dialogs.Governance;
using PelteRa.ViewModels.Services.Governance;

using Utilities.DotNet.Services;

namespace PelteRa.Dialogs.Governance;

/// <summary>
/// Interaction logic for WaiversWindow.xaml.
/// </summary>
public partial class WaiversWindow : Window
{
    internal WaiversWindow(WaiversVM viewModel)
    {
        this.InitializeComponent();
        this.DataContext = viewModel;
    }

    /// <summary>
    /// Hand visibility of waiver dialogs back to view models.
    /// </summary>
    /// <remarks>
    /// Keeps the actual XAML windows contained in the View layer.
    /// </remarks>
    private sealed class WaiverDialogService : AutoRegisteredGlobalService<IWaiverDialogService>, IWaiverDialogService
    {
        /// <summary>
        /// Show the request waiver dialog modally and return the id of the
        /// requested waiver, or null if the dialog was cancelled.
        /// </summary>
        public string?  RequestWaiver(string repoRoot, string capability, string? scope, string? refusal)
        {
            var dlg = new RequestWaiverWindow(new RequestWaiverVM(repoRoot, capability, scope, refusal))
            {
                Owner = Application.Current?.MainWindow
            };

            // ShowDialog returns null or false when the user cancels or closes the window.
            // RequestedId is read only on a true result, so a cancelled dialog yields null even if
            // the view model holds a partial request.
            return dlg.ShowDialog() == true ? dlg.RequestedId : null;
        }

        /// <summary>
        /// Show the waivers window modally.
        /// </summary>
        /// <param name="repoRoot"></param>
        public void ShowWaivers(string repoRoot)
        {
            var dlg = new WaiversWindow(new WaiversVM(repoRoot))
            {
                Owner = Application.Current?.MainWindow
            };
            dlg.ShowDialog();
        }
    }
}
