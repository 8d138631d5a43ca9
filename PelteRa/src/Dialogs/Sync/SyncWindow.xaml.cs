/*
 * Hosts the sync view model and handles what needs the window itself: reading the token from its
 * password box, and showing folder pickers owned by this window.
 */
using System.Windows;
using Microsoft.Win32;
using PelteRa.ViewModels.Dialogs.Sync;

namespace PelteRa.Dialogs.Sync {
   /// <summary>
   /// Sync surface for an open project: team server path, integration credentials.
   /// </summary>
   public partial class SyncWindow : Window {
      readonly SyncDialogVM m_viewModel;

      public SyncWindow(SyncDialogVM viewModel) {
         InitializeComponent();

         DataContext = m_viewModel = viewModel;
      }

      void OnSaveCredentials(object sender, RoutedEventArgs e) {
         m_viewModel.SaveCredentials(TokenBox.Password);
         // Clearing after the view model takes the token keeps it from staying in the control.
         TokenBox.Clear();
      }

      void OnSaveHookKit(object sender, RoutedEventArgs e) {
         // The picker is handed to the view model before each run of the command; it returns null
         // when the user cancels.
         m_viewModel.PickFolder = () => {
            OpenFolderDialog folderDialog = new() {
               Title = "Choose where to save the hook kit",
            };

            return folderDialog.ShowDialog(this) == true
               ? folderDialog.FolderName
               : null;
         };

         m_viewModel.SaveHookKitCommand.Execute(null);
      }

      void OnBrowseServerFolder(object sender, RoutedEventArgs e) {
         OpenFolderDialog folderDialog = new() {
            Title = "Choose the shared folder for the new team server",
         };

         // Cancelling leaves NewServerFolder unchanged.
         if (folderDialog.ShowDialog(this) == true) {
            m_viewModel.NewServerFolder = folderDialog.FolderName;
         }
      }
   }
}
