using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using PelteRa.ViewModels.Dialogs.Versioning;

namespace PelteRa.Dialogs.Versioning
{
  // Walks CreateBaselineWizardVM through its steps. The view only moves between steps, sets keyboard
  // focus and opens the folder picker.
  public partial class CreateBaselineWizardWindow : Window
  {
    private readonly CreateBaselineWizardVM m_viewModel;

    public CreateBaselineWizardWindow(CreateBaselineWizardVM viewModel)
    {
      InitializeComponent();
      DataContext = viewModel;
      m_viewModel = viewModel;
    }

    private void OnNextClickEvent(object sender, RoutedEventArgs e)
    {
      // The VM moves first so IsNameStep reflects the new step before focus is placed.
      m_viewModel.GoNext();
      // The VM can't move keyboard focus, so on the name step the view puts it in the name field.
      if (m_viewModel.IsNameStep)
      {
        NameTextBox.Focus();
      }
    }

    private void OnBackClickEvent(object sender, RoutedEventArgs e) => m_viewModel.GoBack();

    private void OnChooseFolderClickEvent(object sender, RoutedEventArgs e)
    {
      OpenFolderDialog dialog = new()
      {
        Title = "Choose the folder to baseline",
        InitialDirectory = m_viewModel.ProjectDirectory,
        Multiselect = false
      };
      // Cancel or close returns false or null; either leaves the folder unchanged.
      if (dialog.ShowDialog(this) != true) return;

      // The VM decides whether the folder is acceptable; the view only reports a refusal.
      if (!m_viewModel.TrySetFolder(dialog.FolderName))
      {
        MessageBox.Show(this,
          "That folder is outside this project's repository, so it cannot be baselined.\n\n" +
          "Choose a folder inside the project, or baseline the whole project instead.",
          "Create baseline", MessageBoxButton.OK, MessageBoxImage.Warning);
      }
    }
  }
}
