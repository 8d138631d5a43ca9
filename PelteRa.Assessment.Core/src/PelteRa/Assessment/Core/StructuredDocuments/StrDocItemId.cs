using System;

namespace PelteRa.Assessment.Core.StructuredDocuments;

/// <summary>
/// The stable identity of a list item, independent of where it sits.
/// </summary>
public static class StrDocItemId
{
    /// <summary>
    /// Format a document id for storage on the item. Canonical lowercase hyphenated form ("D").
    /// </summary>
    public static string ToDocumentId(Guid uniqueId) => uniqueId.ToString("D");

    /// <summary>
    /// True when <paramref name="documentId"/> names the same identity, tolerating any format that
    /// parses as a GUID, otherwise comparing against the canonical form ignoring case.
    /// </summary>
    public static bool Matches(Guid uniqueId, string? documentId)
    {
        // Null or empty never matches, even against an all-zero Guid.
        if (string.IsNullOrEmpty(documentId)) return false;
        // Any GUID format that parses is compared by value, so braces, no hyphens or uppercase all
        // match.
        if (Guid.TryParse(documentId, out var parsed)) return parsed == uniqueId;
        return string.Equals(documentId, ToDocumentId(uniqueId), StringComparison.OrdinalIgnoreCase);
    }
}
