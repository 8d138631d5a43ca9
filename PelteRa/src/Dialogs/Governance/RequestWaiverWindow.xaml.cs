using System.Globalization;
using System.Windows;
using System.Windows.Data;

using PelteRa.ViewModels.Dialogs.Governance;

namespace PelteRa.Dialogs.Governance;

/// <summary>
/// Interaction logic for RequestWaiverWindow.xaml.
/// </summary>
public partial class RequestWaiverWindow : Window
{
    private readonly RequestWaiverVM m_viewModel;

    internal RequestWaiverWindow(RequestWaiverVM viewModel)
    {
        // Registered before InitializeComponent so the XAML lookup of "InverseBool" finds it.
        this.Resources["InverseBool"] = new InverseBoolConverter();
        this.InitializeComponent();
        this.DataContext = this.m_viewModel = viewModel;

        // Setting DialogResult closes the modal window and makes ShowDialog return true, which the
        // waiver service relies on to read RequestedId.
        this.m_viewModel.Submitted += () => this.DialogResult = true;
    }

    /// <summary>
    /// The id of the newly-created waiver, once the request has been
    /// submitted successfully. Null if the dialog was cancelled.
    /// </summary>
    public string? RequestedId => this.m_viewModel.Requested?.Id;

    internal sealed class InverseBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, CultureInfo culture) =>
            !(value is true);
        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) =>
            value is false;
    }
}
