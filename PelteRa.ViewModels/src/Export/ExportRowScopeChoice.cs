namespace PelteRa.ViewModels.Export
{
  /// <summary>One scope among the row-scope picker's options.</summary>
  public sealed record ExportRowScopeChoice(EExportRowScope Scope, int RowCount, bool IsAvailable)
  {
    /// <summary>The option's text.</summary>
    public string Label => this.Scope switch
    {
      EExportRowScope.Filtered => $"Filtered rows ({this.RowCount})",
      EExportRowScope.Selected => $"Selected rows ({this.RowCount})",
      _ => $"Whole document ({this.RowCount} rows)",
    };

    /// <summary>
    /// Why the scope is unavailable, or null when it is available — shown beside the disabled option so the
    /// reader knows how to enable it.
    /// </summary>
    public string UnavailableReason => this.IsAvailable
      ? null
      : this.Scope switch
      {
        EExportRowScope.Filtered => "No filter is active.",
        EExportRowScope.Selected => "No rows are selected.",
        _ => null,
      };

    /// <inheritdoc/>
    public override string ToString() => this.Label;
  }
}
