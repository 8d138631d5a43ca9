/*
 * Modal prompt for a single text value: the caller supplies title and prompt, the main window owns
 * the dialog, and OK closes it only when the input holds non-whitespace text.
 */
using System.Windows;

namespace PelteRa.Dialogs.Git;

/// <summary>
/// Interaction logic for GitInputDialog.xaml
/// </summary>
public partial class GitInputDialog : Window
{
    /// <summary>
    /// Returns a trimmed copy, while the OK check tests the untrimmed text for being blank.
    /// </summary>
    public string InputText
        => this.InputTextBox.Text.Trim();


    /// <param name="title"></param>
    /// <param name="prompt"></param>
    public GitInputDialog(string title, string prompt)
    {
        this.InitializeComponent();
        this.Title = title;
        this.PromptText.Text = prompt;
        this.Owner = Application.Current.MainWindow;
        this.InputTextBox.Focus();
    }


    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(this.InputTextBox.Text))
        {
            MessageBox.Show("Please enter a value.", this.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        this.DialogResult = true;
    }
}
