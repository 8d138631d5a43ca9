using System.Windows;
using PelteRa.ViewModels.Dialogs.Identity;
using PelteRa.ViewModels.Services.Identity;
using Utilities.DotNet.Services;

namespace PelteRa.Dialogs.Identity {
   /// <summary>
   /// Status, creation and rotation of the local signing identity.
   /// </summary>
   public partial class SigningIdentityWindow : Window {
      readonly SigningIdentityVM m_viewModel;

      internal SigningIdentityWindow(SigningIdentityVM viewModel) {
         InitializeComponent();

         DataContext = m_viewModel = viewModel;
         // Keeps the window 48 pixels short of the work area, but never below its MinHeight; e.g.
         // a 1040-pixel work area gives 992.
         MaxHeight = System.Math.Max(MinHeight, SystemParameters.WorkArea.Height - 48);
      }

      void OnEnroll(object sender, RoutedEventArgs e) {
         m_viewModel.EnteredPassphrase = PassphraseBox.Password;
         m_viewModel.EnteredPassphraseConfirmation = ConfirmBox.Password;
         m_viewModel.EnrollCommand.Execute(null);
         // The boxes are cleared after the command whatever its outcome, so a failed enrollment
         // needs retyping.
         PassphraseBox.Clear();
         ConfirmBox.Clear();
      }

      /// <summary>
      /// Registers the shell's signing-identity dialog surface with the global plugin registry. Reached
      /// only through ISigningIdentityDialogService, never by name.
      /// </summary>
      private sealed class SigningIdentityDialogService : AutoRegisteredGlobalService<ISigningIdentityDialogService>, ISigningIdentityDialogService {
         public void ShowSigningIdentity() {
            // Both dependencies are passed as null here.
            SigningIdentityVM viewModel = new(null, null);
            SigningIdentityWindow dialog = new(viewModel) { Owner = Application.Current?.MainWindow };
            dialog.ShowDialog();
         }
      }
   }
}
