// Replacement standing in for the Utilities.DotNet library (WPF parts), written from its callers in this repository.

namespace Utilities.DotNet.WPF.AttachedProperties;

/// <summary>
/// A column of a grid view, described in the view model; <see cref="GridViewColumns"/> makes the
/// columns of a grid view from these.
/// </summary>
public interface IGridViewColumnInfo
{
    string Name { get; }

    /// <summary>
    /// The width the column is given, NaN for a width fitted to the content.
    /// </summary>
    double Width { get; }

    /// <summary>
    /// The width the column has on screen, NaN while it is not shown.
    /// </summary>
    double ActualWidth { get; }
}
