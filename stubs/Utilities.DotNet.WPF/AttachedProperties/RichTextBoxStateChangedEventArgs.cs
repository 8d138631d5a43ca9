// Replacement standing in for the Utilities.DotNet library (WPF parts), written from its callers in this repository.

namespace Utilities.DotNet.WPF.AttachedProperties;

public delegate void RichTextBoxStateChangedEventHandler<T>(RichTextBoxStateManagerBase<T> sender, RichTextBoxStateChangedEventArgs<T> e);

/// <summary>
/// The state of a rich text box before and after the user edited its content.
/// </summary>
public class RichTextBoxStateChangedEventArgs<T> : EventArgs
{
    public RichTextBoxStateChangedEventArgs(RichTextBoxState<T> oldState, RichTextBoxState<T> newState)
    {
        OldState = oldState;
        NewState = newState;
    }

    public RichTextBoxState<T> OldState { get; }

    public RichTextBoxState<T> NewState { get; }
}
