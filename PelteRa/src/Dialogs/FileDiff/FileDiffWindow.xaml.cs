/*
 * Hosts a file diff view, setting the given view model as data context before the XAML loads.
 */
using System.Windows;
using PelteRa.ViewModels.Dialogs.FileDiff;

namespace PelteRa.Dialogs.FileDiff;

/// <summary>
/// Interaction logic for FileDiffWindow.xaml
/// </summary>
public partial class FileDiffWindow : Window
{
    public FileDiffWindow(FileDiffVM viewModel)
    {
        this.DataContext = viewModel;
        this.InitializeComponent();
    }
}
