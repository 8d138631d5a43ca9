// Replacement standing in for the InplaceEditBoxLib library, written from its callers in this repository.

using InplaceEditBoxLib.Events;

namespace InplaceEditBoxLib.Interfaces;

/// <summary>
/// A view model whose text an in-place edit box can edit; it asks the box to start editing through
/// <see cref="RequestEdit"/>.
/// </summary>
public interface IEditBox
{
    event RequestEditEventHandler RequestEdit;
}
