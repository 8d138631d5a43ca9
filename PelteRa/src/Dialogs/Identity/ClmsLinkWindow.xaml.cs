using System.Windows;
using PelteRa.ViewModels.Dialogs.Identity;
using PelteRa.ViewModels.Services.Identity;
using Utilities.DotNet.Services;

namespace PelteRa.Dialogs.Identity {
   /// <summary>
   /// Links the signing identity to a Vallarix LMS account. The password box is read at
   /// submit and cleared right after.
   /// </summary>
   public partial class ClmsLinkWindow : Window {
      readonly ClmsLinkVM m_viewModel;

      internal ClmsLinkWindow(ClmsLinkVM viewModel) {
         InitializeComponent();

         DataContext = m_viewModel = viewModel;
      }

      void OnLink(object sender, RoutedEventArgs e) {
         m_viewModel.EnteredPassword = PasswordBox.Password;
         // Cleared before the command runs, so the password lives only in the VM during linking.
         PasswordBox.Clear();
         m_viewModel.LinkCommand.Execute(null);
      }

      /// <summary>
      /// Registers the shell's CLMS-link dialog surface with the global plugin registry. Reached
      /// only through IClmsLinkDialogService, never by name.
      /// </summary>
      private sealed class ClmsLinkDialogService : AutoRegisteredGlobalService<IClmsLinkDialogService>, IClmsLinkDialogService {
         public void ShowClmsLink() {
            // All dependencies are passed as null here.
            ClmsLinkVM viewModel = new(null, null, null, null, null, null);
            // The owner may be null when no main window exists, leaving the dialog unowned.
            ClmsLinkWindow dialog = new(viewModel) { Owner = Application.Current?.MainWindow };
            dialog.ShowDialog();
         }
      }
   }
}
