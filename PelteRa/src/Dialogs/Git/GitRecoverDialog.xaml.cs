/*
 * Modal picker that lists the given labels and closes with a true result only once one is
 * selected, after which the caller reads the chosen label.
 */
using System.Windows;

namespace PelteRa.Dialogs.Git;

/// <summary>
/// Interaction logic for GitRecoverDialog.xaml
/// </summary>
public partial class GitRecoverDialog : Window
{
    public string? SelectedLabel => this.LabelComboBox.SelectedItem as string;

    /// <param name="labels"></param>
    public GitRecoverDialog(IReadOnlyList<string> labels)
    {
        this.InitializeComponent();
        this.Owner = Application.Current.MainWindow;

        this.LabelComboBox.ItemsSource = labels;
        // With an empty list nothing is preselected, so the recover button shows a warning instead
        // of closing.
        if (labels.Count > 0)
        {
            this.LabelComboBox.SelectedIndex = 0;
        }
    }


    private void OnRecoverClick(object sender, RoutedEventArgs e)
    {
        if (this.LabelComboBox.SelectedItem == null)
        {
            MessageBox.Show("Please select a label.", this.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        this.DialogResult = true;
    }
}
