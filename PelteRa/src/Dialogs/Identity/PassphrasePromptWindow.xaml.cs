using System.Windows;

namespace PelteRa.Dialogs.Identity {
   /// <summary>
   /// Asks for the signing-key passphrase when the key is not already unlocked this session.
   /// </summary>
   public partial class PassphrasePromptWindow : Window {
      string m_passphrase;

      internal PassphrasePromptWindow(string reason) {
         InitializeComponent();
         ReasonText.Text = reason;
         Loaded += (_, _) => PassphraseBox.Focus();
      }

      /// <summary>
      /// Prompts and returns the passphrase, or null if the reviewer backs out.
      /// </summary>
      public static string Prompt(string reason) {
         PassphrasePromptWindow dialog = new(reason) { Owner = Application.Current?.MainWindow };
         dialog.ShowDialog();
         // Stays null unless Unlock was pressed, so closing the window any other way returns null.
         return dialog.m_passphrase;
      }

      void OnUnlock(object sender, RoutedEventArgs e) {
         m_passphrase = PassphraseBox.Password;
         // Cleared before DialogResult closes the window, so the control no longer holds the text.
         PassphraseBox.Clear();
         DialogResult = true;
      }
   }
}
