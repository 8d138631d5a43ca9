/*
 * Hosts a Jira issue-creation view model and closes itself with a true dialog result once that
 * view model reports a non-null CreatedKey.
 */
using System.ComponentModel;
using System.Windows;
using PelteRa.ViewModels.Dialogs.Jira;

namespace PelteRa.Dialogs.Jira {
   public partial class JiraCreateIssueWindow : Window {
      readonly JiraCreateIssueVM m_viewModel;

      internal JiraCreateIssueWindow(JiraCreateIssueVM viewModel) {
         InitializeComponent();

         DataContext = m_viewModel = viewModel;
         m_viewModel.PropertyChanged += OnViewModelPropertyChanged;
         // Unsubscribing on close stops the view model, which the caller still reads afterwards,
         // from keeping this window alive.
         Closed += (_, _) => m_viewModel.PropertyChanged -= OnViewModelPropertyChanged;
      }

      void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e) {
         if (e.PropertyName == nameof(JiraCreateIssueVM.CreatedKey) && m_viewModel.CreatedKey != null) {
            DialogResult = true;
            Close();
         }
      }
   }
}
