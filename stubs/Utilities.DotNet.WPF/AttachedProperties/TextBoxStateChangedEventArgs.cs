// Replacement standing in for the Utilities.DotNet library (WPF parts), written from its callers in this repository.

namespace Utilities.DotNet.WPF.AttachedProperties;

public delegate void TextBoxStateChangedEventHandler(TextBoxStateManager sender, TextBoxStateChangedEventArgs e);

/// <summary>
/// The state of a text box before and after the user edited its text.
/// </summary>
public class TextBoxStateChangedEventArgs : EventArgs
{
    public TextBoxStateChangedEventArgs(TextBoxState oldState, TextBoxState newState)
    {
        OldState = oldState;
        NewState = newState;
    }

    public TextBoxState OldState { get; }

    public TextBoxState NewState { get; }
}
