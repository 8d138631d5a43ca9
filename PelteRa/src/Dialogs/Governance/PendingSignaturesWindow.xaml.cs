using System.Windows;

using PelteRa.ViewModels.Dialogs.Governance;
using PelteRa.ViewModels.Services.Governance;

using Utilities.DotNet.Services;

namespace PelteRa.Dialogs.Governance;


/// <summary>
/// Interaction logic for PendingSignaturesWindow.xaml.
/// </summary>
public partial class PendingSignaturesWindow : Window
{
    internal PendingSignaturesWindow(PendingSignaturesVM viewModel)
    {
        this.InitializeComponent();
        this.DataContext = viewModel;
    }

    /// <summary>
    /// Hand visibility of pending signatures window back to view models.
    /// </summary>
    /// <remarks>
    /// Keeps the actual XAML window contained in the View layer.
    /// </remarks>
    private sealed class PendingSignaturesDialogService : AutoRegisteredGlobalService<IPendingSignaturesDialogService>, IPendingSignaturesDialogService
    {
        /// <summary>
        /// Show the pending signatures window modally.
        /// </summary>
        public void ShowPendingSignatures(string repoRoot)
        {
            // A new view model per call means the pending list is reloaded each time rather than
            // reusing an earlier window's data.
            var dlg = new PendingSignaturesWindow(new PendingSignaturesVM(repoRoot))
            {
                Owner = Application.Current?.MainWindow
            };
            // The dialog result is discarded; this service only controls visibility.
            dlg.ShowDialog();
        }
    }
}
