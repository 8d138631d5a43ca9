/*
 * Hosts the license management window. It builds its LicenseManagementVM from the given
 * LicenseManager and sets the application's main window as owner. It also opens each row's context
 * menu from that row's menu button, acting on the clicked item.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Vallarix.LMS.LicenseManagement.ViewModels;
using Utilities.DotNet.WPF.Extensions;
using Utilities.DotNet.WPF.MVVM;

namespace Vallarix.LMS.LicenseManagement.Views
{
    /// <summary>
    /// Interaction logic for LicenseManagementDialog.xaml
    /// </summary>
    internal partial class LicenseManagementDialog : MvvmDialog<LicenseManagementVM>
    {
        public LicenseManagementDialog(LicenseManager licenseManager)
            : base(new LicenseManagementVM(licenseManager))
        {
            InitializeComponent();

            Owner = Application.Current.MainWindow;
        }

        private void OnMenuButtonClick(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            var listView = button.GetVisualAncestor<ListView>();
            // The row is selected first so the list's selection matches the item the menu acts on.
            listView.SelectedItem = button.DataContext;
            // A ContextMenu sits in its own popup tree and does not inherit the row's DataContext,
            // so it is bound to the clicked item explicitly; a button without a ContextMenu throws
            // here.
            button.ContextMenu!.SetBinding(DataContextProperty, new Binding { Source = button.DataContext });
            button.ContextMenu.IsOpen = true;
        }
    }
}
