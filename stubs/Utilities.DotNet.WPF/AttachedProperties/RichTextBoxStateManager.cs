// Replacement standing in for the Utilities.DotNet library (WPF parts), written from its callers in this repository.

using System.Windows;
using System.Windows.Controls;

namespace Utilities.DotNet.WPF.AttachedProperties;

/// <summary>
/// Holds the attached property by which a view connects a rich text box to its state manager
/// (a <see cref="RichTextBoxStateManagerBase{T}"/>).
/// </summary>
public static class RichTextBoxStateManager
{
    public static readonly DependencyProperty ManagerProperty = DependencyProperty.RegisterAttached(
        "Manager", typeof(IRichTextBoxStateManager), typeof(RichTextBoxStateManager),
        new PropertyMetadata(null, OnManagerChanged));

    public static IRichTextBoxStateManager? GetManager(DependencyObject element)
    {
        return (IRichTextBoxStateManager?)element.GetValue(ManagerProperty);
    }

    public static void SetManager(DependencyObject element, IRichTextBoxStateManager? value)
    {
        element.SetValue(ManagerProperty, value);
    }

    private static void OnManagerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not RichTextBox richTextBox)
        {
            return;
        }

        (e.OldValue as IRichTextBoxStateManager)?.Detach(richTextBox);
        (e.NewValue as IRichTextBoxStateManager)?.Attach(richTextBox);
    }
}

/// <summary>
/// A state manager that can be attached to a rich text box.
/// </summary>
public interface IRichTextBoxStateManager
{
    void Attach(RichTextBox richTextBox);

    void Detach(RichTextBox richTextBox);
}
