using PelteRa.ViewModels.Dialogs.Versioning;
using System.Windows;
using System.Windows.Controls;

namespace PelteRa.Dialogs.Versioning
{
  // The merge decision pane. The window owns none of the decision logic; that lives in StrDocMergeVM.
  public partial class StrDocDecisionsWindow : Window
  {
    public StrDocDecisionsWindow(StrDocMergeVM viewModel)
    {
      InitializeComponent();
      DataContext = viewModel;
    }

    private void OnApplyClickEvent(object sender, RoutedEventArgs e)
    {
      // Setting DialogResult closes the modal window and returns true; Cancel returns false
      // through IsCancel.
      DialogResult = true;
    }
  }
}
