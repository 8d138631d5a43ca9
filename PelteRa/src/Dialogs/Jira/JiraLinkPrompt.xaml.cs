using System.Windows;
using PelteRa.ViewModels.Services.Jira;

namespace PelteRa.Dialogs.Jira {
   /// <summary>
   /// Asks for the Jira key of the issue an item corresponds to.
   /// </summary>
   public partial class JiraLinkPrompt : Window {
      readonly string m_projectKey;

      internal JiraLinkPrompt(string currentKey, string projectKey) {
         InitializeComponent();
         m_projectKey = projectKey;
         if (!string.IsNullOrWhiteSpace(projectKey)) {
            PromptLabel.Text = $"Issue key, number or URL (e.g. {projectKey}-142 or just 142):";
         }
         // A null current key shows an empty box.
         KeyBox.Text = currentKey ?? string.Empty;
         KeyBox.SelectAll();
         KeyBox.Focus();
      }

      /// <summary>
      /// The key to store, or null when the prompt was cancelled.
      /// </summary>
      internal string EnteredKey { get; private set; }

      void OnOk(object sender, RoutedEventArgs e) {
         // Parsing needs the project key to accept a bare number; an unparseable entry keeps the
         // prompt open.
         string key = JiraSyncOperations.TryParseIssueKey(KeyBox.Text, m_projectKey);
         if (key == null) {
            ErrorText.Visibility = Visibility.Visible;
            KeyBox.SelectAll();
            KeyBox.Focus();
            return;
         }

         EnteredKey = key;
         // Closing without setting DialogResult leaves ShowDialog false; callers read EnteredKey
         // instead.
         Close();
      }
   }
}
