namespace PelteRa.ViewModels.Export
{
  using System.Collections.Generic;

  /// <summary>
  /// The document export's row-scope picker, as data. <see cref="Choices"/> lists every scope with its live
  /// row count and whether it is usable — a filter scope is unavailable when no filter is active, a selection
  /// scope when no rows are selected — so the dialog can show a disabled option with a reason rather than
  /// hide it. <see cref="Initial"/> is the narrowest available scope.
  /// </summary>
  public sealed record ExportRowScopeOptions(IReadOnlyList<ExportRowScopeChoice> Choices, EExportRowScope Initial)
  {
    /// <summary>
    /// Whether exporting could be narrower than the whole document — whether a scope selector is worth
    /// showing at all. The document's whole-document scope is always available, so a document with no filter
    /// and no selection has nothing to narrow and the dialog keeps its old shape.
    /// </summary>
    public bool HasNarrowerScopes
    {
      // True as soon as one scope other than the whole document is available; a choice is skipped
      // when its scope is All or it is unavailable.
      get
      {
        foreach (ExportRowScopeChoice choice in this.Choices)
        {
          if ((choice.Scope != EExportRowScope.All) && choice.IsAvailable)
          {
            return true;
          }
        }

        // Also false when Choices is empty, so an empty picker hides the selector.
        return false;
      }
    }
  }
}
