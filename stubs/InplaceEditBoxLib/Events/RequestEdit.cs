// Replacement standing in for the InplaceEditBoxLib library, written from its callers in this repository.

namespace InplaceEditBoxLib.Events;

public delegate void RequestEditEventHandler(object sender, RequestEdit e);

/// <summary>
/// Event arguments of a request from a view model to its in-place edit box.
/// </summary>
public class RequestEdit : EventArgs
{
    public RequestEdit(RequestEditEvent request)
    {
        Request = request;
    }

    public RequestEditEvent Request { get; }
}
