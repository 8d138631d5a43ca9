// Replacement standing in for the Utilities.DotNet library (WPF parts), written from its callers in this repository.

namespace Utilities.DotNet.WPF.AttachedProperties;

/// <summary>
/// Gives the data context of the cell of row <paramref name="item"/> in column <paramref name="columnInfo"/>.
/// </summary>
public delegate object? GridViewCellDataContextSelector(object item, IGridViewColumnInfo columnInfo);
