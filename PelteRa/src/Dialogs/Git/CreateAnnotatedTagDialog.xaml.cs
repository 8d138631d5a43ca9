/*
 * Modal dialog that collects a name and message for an annotated tag, owned by the main window;
 * the create button closes it with a true result only when both fields hold non-whitespace text.
 */
using System.Windows;

namespace PelteRa.Dialogs.Git;

/// <summary>
/// Interaction logic for CreateAnnotatedTagDialog.xaml
/// </summary>
public partial class CreateAnnotatedTagDialog : Window
{
    /// <summary>
    /// Trimmed, so leading or trailing whitespace never reaches the tag name; the message is
    /// trimmed the same way.
    /// </summary>
    public string TagName => TagNameTextBox.Text.Trim();

    public string TagMessage => MessageTextBox.Text.Trim();

    public CreateAnnotatedTagDialog(string title)
    {
        InitializeComponent();
        this.Title = title;
        Owner = Application.Current.MainWindow;
        TagNameTextBox.Focus();
    }

    private void OnCreateClick(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TagNameTextBox.Text))
        {
            MessageBox.Show("Tag name is required.", this.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            TagNameTextBox.Focus();
            return;
        }

        if (string.IsNullOrWhiteSpace(MessageTextBox.Text))
        {
            MessageBox.Show("Message is required for an annotated tag.", this.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            MessageTextBox.Focus();
            return;
        }

        // Setting DialogResult closes the modally shown dialog and makes ShowDialog return true.
        DialogResult = true;
    }
}
