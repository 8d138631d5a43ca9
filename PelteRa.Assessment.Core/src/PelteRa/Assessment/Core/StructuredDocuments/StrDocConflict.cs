namespace PelteRa.Assessment.Core.StructuredDocuments;

/// <summary>
/// Base, Mine and Theirs hold the attribute's value in each version; null where the attribute is
/// absent.
/// </summary>
public sealed record StrDocConflict(string ItemId, string ItemType, string AttributeName, string? Base, string? Mine, string? Theirs);

/// <summary>
/// The chosen value for a conflicted attribute: which side wins, or supplied text.
/// </summary>
public sealed record MergeChoice(MergeResolution Resolution, string? CustomText = null)
{
    /// <summary>
    /// Shared instances for the fixed choices; only Custom carries text.
    /// </summary>
    public static readonly MergeChoice Mine   = new(MergeResolution.Mine);
    public static readonly MergeChoice Theirs = new(MergeResolution.Theirs);
    public static readonly MergeChoice Base   = new(MergeResolution.Base);
    public static MergeChoice Custom(string text) => new(MergeResolution.Custom, text);
}
