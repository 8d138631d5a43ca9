using System;
using System.Windows;
using System.Diagnostics;
using PelteRa.ViewModels.Dialogs.Settings;

namespace PelteRa.Dialogs.Settings {
   /// <summary>
   /// Application settings. The ViewModel carries the bound data; the only logic
   /// here is the api-key PasswordBox sync, which WPF cannot bind.
   /// </summary>
   public partial class SettingsWindow : Window {
      /// <summary>
      /// Guards ApiKeyBox against echoing the VM back into itself on every keystroke.
      /// </summary>
      bool m_syncing;

      public SettingsWindow() {
         InitializeComponent();

         SettingsVM viewModel = new();
         DataContext = viewModel;

         ApiKeyBox.Password = viewModel.Llm.ApiKey;
         // Only a change to true offers a restart; switching it back to false stays silent.
         viewModel.PropertyChanged += (_, e) => {
            if (e.PropertyName == nameof(viewModel.ExperimentalChanged) && viewModel.ExperimentalChanged) {
               OfferRestart();
            }
         };
         viewModel.Llm.PropertyChanged += (_, e) => {
            // The mismatch check stops the box being rewritten (and its caret reset) when the VM
            // already holds what the user typed.
            if (e.PropertyName == nameof(viewModel.Llm.ApiKey) && !m_syncing && ApiKeyBox.Password != viewModel.Llm.ApiKey) {
               m_syncing = true;
               ApiKeyBox.Password = viewModel.Llm.ApiKey;
               m_syncing = false;
            }
         };
      }

      /// <summary>
      /// Offers to relaunch so a toggled experimental feature takes effect.
      /// </summary>
      void OfferRestart() {
         if (MessageBox.Show(
            this,
            "The experimental features you changed take effect when PelteRa starts.\n\nRestart now?",
            "Restart PelteRa",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No) != MessageBoxResult.Yes) {
            return;
         }

         Window main = Application.Current?.MainWindow;
         // Null when the process path cannot be determined; the restart is then skipped.
         string executable = Environment.ProcessPath;
         if (main is null || executable is null) {
            return;
         }

         // Close ourselves first so our world access releases before the new process opens the
         // project; spawn the replacement only after the old main window has closed.
         Close();
         main.Close();
         // If closing the main window was cancelled it stays loaded, and no second instance is
         // started.
         if (!main.IsLoaded) {
            Process.Start(executable);
         }
      }

      void ApiKeyBox_PasswordChanged(object sender, RoutedEventArgs e) {
         if (m_syncing) {
            return;
         }

         if (DataContext is SettingsVM viewModel) {
            m_syncing = true;
            // m_syncing stays set while the VM raises its change, so the VM handler does not write
            // the box back.
            viewModel.Llm.ApiKey = ApiKeyBox.Password;
            m_syncing = false;
         }
      }
   }
}
