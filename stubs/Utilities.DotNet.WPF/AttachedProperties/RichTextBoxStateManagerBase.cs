// Replacement standing in for the Utilities.DotNet library (WPF parts), written from its callers in this repository.

using System.Windows.Controls;
using System.Windows.Documents;

namespace Utilities.DotNet.WPF.AttachedProperties;

/// <summary>
/// Keeps the state of a rich text box in the view model, its content in the form
/// <typeparamref name="T"/>, so that edits can be undone by putting an earlier state back. Each edit the
/// user makes in the attached box raises <see cref="ContentChanged"/> with the states before and after
/// it, while states set from code raise nothing.
/// </summary>
public abstract class RichTextBoxStateManagerBase<T> : IRichTextBoxStateManager
{
    protected RichTextBoxStateManagerBase(T content)
    {
        m_state = new RichTextBoxState<T>(content, 0);
    }

    /// <summary>
    /// Raised when the user changed the content of the attached rich text box.
    /// </summary>
    public event RichTextBoxStateChangedEventHandler<T>? ContentChanged;

    public RichTextBoxState<T> State => m_state;

    public T Content => m_state.Content;

    /// <summary>
    /// Puts <paramref name="state"/> in place, in the attached rich text box too, without raising
    /// <see cref="ContentChanged"/>.
    /// </summary>
    public void SetState(RichTextBoxState<T> state)
    {
        m_state = state;
        if (m_richTextBox != null)
        {
            ApplyTo(m_richTextBox);
        }
    }

    /// <summary>
    /// Reads the content of <paramref name="document"/>.
    /// </summary>
    protected abstract T ReadContent(FlowDocument document);

    /// <summary>
    /// Replaces the content of <paramref name="document"/> with <paramref name="content"/>.
    /// </summary>
    protected abstract void WriteContent(FlowDocument document, T content);

    void IRichTextBoxStateManager.Attach(RichTextBox richTextBox)
    {
        if (m_richTextBox != null)
        {
            ((IRichTextBoxStateManager)this).Detach(m_richTextBox);
        }

        m_richTextBox = richTextBox;
        ApplyTo(richTextBox);
        richTextBox.TextChanged += OnRichTextBoxTextChanged;
    }

    void IRichTextBoxStateManager.Detach(RichTextBox richTextBox)
    {
        richTextBox.TextChanged -= OnRichTextBoxTextChanged;
        if (m_richTextBox == richTextBox)
        {
            m_richTextBox = null;
        }
    }

    private void ApplyTo(RichTextBox richTextBox)
    {
        m_isApplying = true;
        try
        {
            var document = richTextBox.Document;
            WriteContent(document, m_state.Content);
            var caret = document.ContentStart.GetPositionAtOffset(m_state.CaretOffset) ?? document.ContentEnd;
            richTextBox.CaretPosition = caret;
        }
        finally
        {
            m_isApplying = false;
        }
    }

    private void OnRichTextBoxTextChanged(object sender, TextChangedEventArgs e)
    {
        if (m_isApplying)
        {
            return;
        }

        var richTextBox = (RichTextBox)sender;
        var document = richTextBox.Document;
        var oldState = m_state;
        m_state = new RichTextBoxState<T>(ReadContent(document), document.ContentStart.GetOffsetToPosition(richTextBox.CaretPosition));
        ContentChanged?.Invoke(this, new RichTextBoxStateChangedEventArgs<T>(oldState, m_state));
    }

    private RichTextBoxState<T> m_state;
    private RichTextBox? m_richTextBox;
    private bool m_isApplying;
}
