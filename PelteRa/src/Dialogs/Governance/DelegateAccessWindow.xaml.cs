using System.Windows;

using PelteRa.ViewModels.Dialogs.Governance;
using PelteRa.ViewModels.Services.Governance;

using Utilities.DotNet.Services;

namespace PelteRa.Dialogs.Governance;


/// <summary>
/// Interaction logic for DelegateAccessWindow.xaml.
/// </summary>
public partial class DelegateAccessWindow : Window
{
    internal DelegateAccessWindow(DelegateAccessVM viewModel)
    {
        this.InitializeComponent();
        this.DataContext = viewModel;
    }

    /// <summary>
    /// Hand visibility of delegate access window back to view models.
    /// </summary>
    /// <remarks>
    /// Keeps the actual XAML window contained in the View layer.
    /// </remarks>
    private sealed class DelegateAccessDialogService : AutoRegisteredGlobalService<IDelegateAccessDialogService>, IDelegateAccessDialogService
    {
        /// <summary>
        /// Show the delegate access window modally.
        /// </summary>
        public void ShowDelegateAccess(string repoRoot)
        {
            // Application.Current or its MainWindow may be null; the dialog then opens without an
            // owner rather than throwing.
            var dlg = new DelegateAccessWindow(new DelegateAccessVM(repoRoot))
            {
                Owner = Application.Current?.MainWindow
            };
            // Blocks until the window closes; the result is ignored because this dialog returns
            // nothing to the caller.
            dlg.ShowDialog();
        }
    }
}
