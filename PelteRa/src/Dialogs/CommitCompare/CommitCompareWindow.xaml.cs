using System.Windows;

using PelteRa.ViewModels.Dialogs.CommitCompare;

namespace PelteRa.Dialogs.CommitCompare;

/// <summary>
/// Interaction logic for CommitCompareWindow.xaml
/// </summary>
public partial class CommitCompareWindow : Window
{
    /// <param name="viewModel"></param>
    public CommitCompareWindow(CommitCompareVM viewModel)
    {
        // Same order as FileDiffWindow: the view model is in place before the XAML bindings are
        // created.
        this.DataContext = viewModel;
        this.InitializeComponent();
    }
}
