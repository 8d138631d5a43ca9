using System.Windows;

using PelteRa.ViewModels.Dialogs.Governance;
using PelteRa.ViewModels.Services.Governance;

using Utilities.DotNet.Services;

namespace PelteRa.Dialogs.Governance;

/// <summary>
/// Interaction logic for EffectivePolicyWindow.xaml.
/// </summary>
public partial class EffectivePolicyWindow : Window
{
    internal EffectivePolicyWindow(EffectivePolicyVM viewModel)
    {
        this.InitializeComponent();
        this.DataContext = viewModel;
    }

    /// <summary>
    /// Hand visibility of effective policy window back to view models.
    /// </summary>
    /// <remarks>
    /// Keeps the actual XAML window contained in the View layer.
    /// </remarks>
    private sealed class EffectivePolicyDialogService : AutoRegisteredGlobalService<IEffectivePolicyDialogService>, IEffectivePolicyDialogService
    {
        /// <summary>
        /// Show the effective policy window modally.
        /// </summary>
        public void ShowEffectivePolicy(string repoRoot, string projectRelativePath)
        {
            // A new view model is built on every call, so each opening starts from fresh state for
            // the given repo and project path.
            var dlg = new EffectivePolicyWindow(new EffectivePolicyVM(repoRoot, projectRelativePath))
            {
                Owner = Application.Current?.MainWindow
            };
            // Modal: the caller's code resumes only after the user closes the window, and the
            // null-tolerant Owner keeps this working without a main window.
            dlg.ShowDialog();
        }
    } 
   
}
