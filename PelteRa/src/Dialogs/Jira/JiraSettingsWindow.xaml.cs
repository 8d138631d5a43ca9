/*
 * Lets the user edit Jira settings for one project root and test or save a token typed into a
 * password box, which cannot be bound. The nested service opens this window and the other Jira
 * dialogs modally over the main window and turns their outcomes into plain return values.
 */
using System.Windows;
using PelteRa.ViewModels.Dialogs.Jira;
using PelteRa.ViewModels.Services.Jira;
using Utilities.DotNet.Services;

namespace PelteRa.Dialogs.Jira {
   public partial class JiraSettingsWindow : Window {
      readonly JiraSettingsVM m_viewModel;

      internal JiraSettingsWindow(JiraSettingsVM viewModel) {
         InitializeComponent();

         DataContext = m_viewModel = viewModel;
         ShowStoredToken();
      }

      void OnTest(object sender, RoutedEventArgs e) {
         // The token is copied into the view model just before each command because the password
         // box has no binding.
         m_viewModel.EnteredToken = TokenBox.Password;
         m_viewModel.TestCommand.Execute(null);
      }

      void OnSave(object sender, RoutedEventArgs e) {
         m_viewModel.EnteredToken = TokenBox.Password;
         m_viewModel.SaveCommand.Execute(null);
         // Refreshing after save replaces the typed token with the placeholder, or clears the box
         // if no token is reported stored.
         ShowStoredToken();
      }

      // The token is never echoed: a dotted placeholder marks that one is stored.
      void ShowStoredToken() {
         TokenBox.Password = m_viewModel.HasStoredToken ? "································" : string.Empty;
      }

      /// <summary>
      /// Registers the shell's Jira dialog surface with the global plugin registry. Reached
      /// only through IJiraDialogService, never by name.
      /// </summary>
      private sealed class JiraDialogService : AutoRegisteredGlobalService<IJiraDialogService>, IJiraDialogService {
         public void ShowJiraSettings(string projectRoot) {
            JiraSettingsWindow dialog = new(new JiraSettingsVM(projectRoot)) {
               Owner = Application.Current.MainWindow,
            };
            dialog.ShowDialog();
         }

         public string PromptIssueKey(string currentKey, string projectKey) {
            JiraLinkPrompt prompt = new(currentKey, projectKey) { Owner = Application.Current.MainWindow };
            prompt.ShowDialog();
            // EnteredKey is set only when OK parses a key, so closing the prompt any other way
            // yields null.
            return prompt.EnteredKey;
         }

         public bool ShowCreateIssue(JiraCreateIssueVM viewModel) {
            JiraCreateIssueWindow dialog = new(viewModel) { Owner = Application.Current.MainWindow };
            // A null dialog result counts as false, and true needs both a true result and a
            // non-null CreatedKey.
            return (dialog.ShowDialog() ?? false) && viewModel.CreatedKey != null;
         }

         public bool ShowImport(JiraImportVM viewModel) {
            JiraImportWindow dialog = new(viewModel) { Owner = Application.Current.MainWindow };
            return (dialog.ShowDialog() ?? false) && viewModel.Accepted;
         }
      }
   }
}
