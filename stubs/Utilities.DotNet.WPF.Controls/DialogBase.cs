// Replacement standing in for the Utilities.DotNet library (WPF controls), written from its callers in this repository.

using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace Utilities.DotNet.WPF.Controls;

/// <summary>
/// Base of a dialog window with OK and Cancel buttons under its content (template parts
/// <c>PART_OkButton</c> and <c>PART_CancelButton</c>, see Themes/Generic.xaml). OK closes the dialog with
/// a positive result when <see cref="OnOkClick"/> agrees, and only while <see cref="IsOkButtonEnabled"/>;
/// Cancel closes it with a negative result. Its subclasses, which bind their content to their own
/// properties, notify changes of these through <see cref="OnPropertyChanged"/>.
/// </summary>
public class DialogBase : Window, INotifyPropertyChanged
{
    static DialogBase()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(DialogBase), new FrameworkPropertyMetadata(typeof(DialogBase)));
    }

    /// <param name="owner">The window the dialog belongs to, or null for none.</param>
    public DialogBase(Window? owner)
    {
        if (owner != null)
        {
            Owner = owner;
        }

        ShowInTaskbar = false;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public static readonly DependencyProperty IsOkButtonEnabledProperty = DependencyProperty.Register(
        nameof(IsOkButtonEnabled), typeof(bool), typeof(DialogBase), new PropertyMetadata(true));

    /// <summary>
    /// Whether the OK button can be pressed.
    /// </summary>
    public bool IsOkButtonEnabled
    {
        get => (bool)GetValue(IsOkButtonEnabledProperty);
        set => SetValue(IsOkButtonEnabledProperty, value);
    }

    public override void OnApplyTemplate()
    {
        if (m_okButton != null)
        {
            m_okButton.Click -= OnOkButtonClick;
        }

        base.OnApplyTemplate();

        m_okButton = GetTemplateChild("PART_OkButton") as Button;
        if (m_okButton != null)
        {
            m_okButton.Click += OnOkButtonClick;
        }
    }

    /// <summary>
    /// Called when OK is pressed.
    /// </summary>
    /// <returns>Whether the dialog closes with a positive result; false keeps it open.</returns>
    protected virtual bool OnOkClick()
    {
        return true;
    }

    /// <summary>
    /// Raises <see cref="PropertyChanged"/> for <paramref name="propertyName"/>.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private void OnOkButtonClick(object sender, RoutedEventArgs e)
    {
        if (OnOkClick())
        {
            DialogResult = true;
        }
    }

    private Button? m_okButton;
}
