/*
 * Hosts a Jira import view model and closes itself with a true dialog result as soon as its
 * Accepted property becomes true.
 */
using System.ComponentModel;
using System.Windows;
using PelteRa.ViewModels.Dialogs.Jira;

namespace PelteRa.Dialogs.Jira {
   public partial class JiraImportWindow : Window {
      readonly JiraImportVM m_viewModel;

      internal JiraImportWindow(JiraImportVM viewModel) {
         InitializeComponent();

         DataContext = m_viewModel = viewModel;
         m_viewModel.PropertyChanged += OnViewModelPropertyChanged;
         Closed += (_, _) => m_viewModel.PropertyChanged -= OnViewModelPropertyChanged;
      }

      void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e) {
         // A change of Accepted back to false is ignored, so only acceptance ends the dialog.
         if (e.PropertyName == nameof(JiraImportVM.Accepted) && m_viewModel.Accepted) {
            DialogResult = true;
            Close();
         }
      }
   }
}
