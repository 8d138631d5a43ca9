// Replacement standing in for the InplaceEditBoxLib library, written from its callers in this repository.

namespace InplaceEditBoxLib.Events;

/// <summary>
/// What a view model asks of the in-place edit box showing it.
/// </summary>
public enum RequestEditEvent
{
    /// <summary>
    /// Switch to editing the text.
    /// </summary>
    BeginEdit,
}
