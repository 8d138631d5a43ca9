namespace PelteRa.Interop.ReqIF;

/// <summary>
/// Import-time options for the canonical ReqIF reader. Kept separate from
/// ReqIfReader so the reader's Read/Parse signatures stay stable.
/// </summary>
public sealed class ReqIfImportOptions
{
    /// <summary>
    /// Exact user-authored attribute renames; keys and values refer to the
    /// attribute definition's LONG-NAME.
    /// </summary>
    public IReadOnlyDictionary<string, string>? AttributeRenames { get; init; }
}
