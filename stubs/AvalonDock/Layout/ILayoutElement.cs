// Replacement standing in for the AvalonDock library, written from its callers in this repository.

namespace AvalonDock.Layout;

/// <summary>
/// An element of a docking layout.
/// </summary>
public interface ILayoutElement
{
    /// <summary>
    /// The container holding the element, null for the root or an element not placed yet.
    /// </summary>
    ILayoutContainer? Parent { get; }
}

/// <summary>
/// A layout element holding other elements.
/// </summary>
public interface ILayoutContainer : ILayoutElement
{
    IEnumerable<ILayoutElement> Children { get; }
}
