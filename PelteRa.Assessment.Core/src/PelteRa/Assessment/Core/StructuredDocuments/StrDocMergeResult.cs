namespace PelteRa.Assessment.Core.StructuredDocuments;

/// <summary>Outcome of a semantic three-way <c>.str</c> merge.</summary>
public sealed record StrDocMergeResult(
    string MergedXml,
    IReadOnlyList<StrDocConflict> Conflicts,
    IReadOnlyList<string> AutoMerged)
{
    /// <summary>
    /// Auto-merged changes do not count against cleanliness; only conflicts do.
    /// </summary>
    public bool IsClean => Conflicts.Count == 0;
}
