using System.Globalization;
using System.Windows;
using System.Windows.Data;

using PelteRa.ViewModels.Dialogs.Governance;
using PelteRa.ViewModels.Services.Governance;

using Utilities.DotNet.Services;

namespace PelteRa.Dialogs.Governance;

/// <summary>
/// Interaction logic for PolicyEditorWindow.xaml.
/// </summary>
public partial class PolicyEditorWindow : Window
{
    internal PolicyEditorWindow(PolicyEditorVM viewModel)
    {

        // Code-behind is concessions to WPF pragmatism, not an 
        // attempt to stuff code behind into a view.
        this.Resources["InverseBool"] = new InverseBoolConverter();

        this.InitializeComponent();
        this.DataContext = viewModel;
    }

    /// <summary>
    /// Two-way boolean inverse used by the window's bindings.
    /// </summary>
    private sealed class InverseBoolConverter : IValueConverter
    {
        /// <summary>
        /// Anything that is not exactly true, including null or a non-bool, converts to true.
        /// </summary>
        public object Convert(object value, Type targetType, object? parameter, CultureInfo culture) =>
            !(value is true);
        /// <summary>
        /// Only an exact false maps back to true; null or other values map back to false.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) =>
            value is false;
    }

    /// <summary>
    /// Hand visibility of project policy editor window back to view models.
    /// </summary>
    /// <remarks>
    /// Keeps the actual XAML window contained in the View layer.
    /// </remarks>
    private sealed class PolicyEditorDialogService : AutoRegisteredGlobalService<IPolicyEditorDialogService>, IPolicyEditorDialogService
    {
        /// <summary>
        /// Show the project policy editor window modally.
        /// </summary>
        public void ShowPolicyEditor(string repoRoot)
        {
            var dlg = new PolicyEditorWindow(new PolicyEditorVM(repoRoot))
            {
                Owner = Application.Current?.MainWindow
            };
            dlg.ShowDialog();
        }
    }
}
