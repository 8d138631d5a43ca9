// Replacement standing in for the Utilities.DotNet library (WPF parts), written from its callers in this repository.

using System.Windows;
using System.Windows.Controls;

namespace Utilities.DotNet.WPF.AttachedProperties;

/// <summary>
/// Keeps the state (text, caret, selection) of a text box in the view model, so that edits can be
/// undone by putting an earlier state back. A view attaches it to its text box through the attached
/// property <see cref="ManagerProperty"/>; each edit the user makes there raises <see cref="TextChanged"/>
/// with the states before and after it, while states set from code raise nothing.
/// </summary>
public class TextBoxStateManager
{
    public TextBoxStateManager(string text)
    {
        m_state = new TextBoxState(text ?? string.Empty, 0, 0, 0);
    }

    /// <summary>
    /// Raised when the user changed the text in the attached text box.
    /// </summary>
    public event TextBoxStateChangedEventHandler? TextChanged;

    public TextBoxState State => m_state;

    public string Text => m_state.Text;

    public int CaretIndex
    {
        get => m_state.CaretIndex;
        set => SetState(m_state with { CaretIndex = value });
    }

    public int SelectionStart
    {
        get => m_state.SelectionStart;
        set => SetState(m_state with { SelectionStart = value });
    }

    public int SelectionLength
    {
        get => m_state.SelectionLength;
        set => SetState(m_state with { SelectionLength = value });
    }

    /// <summary>
    /// Puts <paramref name="state"/> in place, in the attached text box too, without raising
    /// <see cref="TextChanged"/>.
    /// </summary>
    public void SetState(TextBoxState state)
    {
        m_state = state;
        if (m_textBox != null)
        {
            ApplyTo(m_textBox);
        }
    }

    #region Attached Property

    public static readonly DependencyProperty ManagerProperty = DependencyProperty.RegisterAttached(
        "Manager", typeof(TextBoxStateManager), typeof(TextBoxStateManager),
        new PropertyMetadata(null, OnManagerChanged));

    public static TextBoxStateManager? GetManager(DependencyObject element)
    {
        return (TextBoxStateManager?)element.GetValue(ManagerProperty);
    }

    public static void SetManager(DependencyObject element, TextBoxStateManager? value)
    {
        element.SetValue(ManagerProperty, value);
    }

    private static void OnManagerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox textBox)
        {
            return;
        }

        if (e.OldValue is TextBoxStateManager oldManager)
        {
            oldManager.Detach(textBox);
        }

        if (e.NewValue is TextBoxStateManager newManager)
        {
            newManager.Attach(textBox);
        }
    }

    #endregion

    private void Attach(TextBox textBox)
    {
        if (m_textBox != null)
        {
            Detach(m_textBox);
        }

        m_textBox = textBox;
        ApplyTo(textBox);
        textBox.TextChanged += OnTextBoxTextChanged;
        textBox.SelectionChanged += OnTextBoxSelectionChanged;
    }

    private void Detach(TextBox textBox)
    {
        textBox.TextChanged -= OnTextBoxTextChanged;
        textBox.SelectionChanged -= OnTextBoxSelectionChanged;
        if (m_textBox == textBox)
        {
            m_textBox = null;
        }
    }

    private void ApplyTo(TextBox textBox)
    {
        m_isApplying = true;
        try
        {
            if (textBox.Text != m_state.Text)
            {
                textBox.Text = m_state.Text;
            }

            var length = m_state.Text.Length;
            var selectionStart = Math.Clamp(m_state.SelectionStart, 0, length);
            var selectionLength = Math.Clamp(m_state.SelectionLength, 0, length - selectionStart);
            if (selectionLength > 0)
            {
                textBox.Select(selectionStart, selectionLength);
            }
            else
            {
                textBox.CaretIndex = Math.Clamp(m_state.CaretIndex, 0, length);
            }
        }
        finally
        {
            m_isApplying = false;
        }
    }

    private TextBoxState ReadFrom(TextBox textBox)
    {
        return new TextBoxState(textBox.Text, textBox.CaretIndex, textBox.SelectionStart, textBox.SelectionLength);
    }

    private void OnTextBoxTextChanged(object sender, TextChangedEventArgs e)
    {
        if (m_isApplying)
        {
            return;
        }

        var oldState = m_state;
        m_state = ReadFrom((TextBox)sender);
        if (oldState.Text != m_state.Text)
        {
            TextChanged?.Invoke(this, new TextBoxStateChangedEventArgs(oldState, m_state));
        }
    }

    private void OnTextBoxSelectionChanged(object sender, RoutedEventArgs e)
    {
        if (!m_isApplying)
        {
            m_state = ReadFrom((TextBox)sender);
        }
    }

    private TextBoxState m_state;
    private TextBox? m_textBox;
    private bool m_isApplying;
}
