using System.Windows;
using Vallarix.LMS.LicenseManagement.ViewModels;
using System.Windows.Input;
using Utilities.DotNet.WPF.MVVM;

namespace Vallarix.LMS.LicenseManagement.Views
{
    /// <summary>
    /// Interaction logic for ServerConnectionDialog.xaml
    /// </summary>
    internal partial class ServerConnectionDialog : MvvmDialog<ServerConnectionVM>
    {
        public ServerConnectionDialog(Window owner, LicenseManager licenseManager)
            : base(new ServerConnectionVM(licenseManager))
        {
            InitializeComponent();

            Owner = owner;
        }

        /// <summary>
        /// Pressing Enter in the username box moves focus on to the password field. Marking the key
        /// handled keeps the default Connect button from firing.
        /// </summary>
        private void OnUsernamePreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ((UIElement)sender).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                e.Handled = true;
            }
        }

        /// <summary>
        /// A PasswordBox cannot be bound, so each change hands its secure copy to the view model.
        /// </summary>
        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            ViewModel.Password = ((System.Windows.Controls.PasswordBox)sender).SecurePassword;
        }
    }
}
