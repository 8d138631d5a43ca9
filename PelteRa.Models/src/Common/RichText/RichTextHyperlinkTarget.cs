using System.Diagnostics.CodeAnalysis;

namespace PelteRa.Models.Common.RichText;

/// <summary>
/// Encoded hyperlink target helper.
/// </summary>
public static class RichTextHyperlinkTarget
{
  public const string SCHEME = "peltera";

  /// <summary>
  /// Creates a link target pointing to an entire document.
  /// </summary>
  public static string ForDocument(Guid documentId)
  {
    // The "D" format writes the GUID as 32 hex digits with hyphens and no braces, which TryParse
    // reads back.
    return $"{SCHEME}://document/{documentId:D}";
  }

  /// <summary>
  /// Creates a link target pointing to a specific item within a document.
  /// </summary>
  public static string ForItem(Guid documentId, Guid itemId)
  {
    return $"{SCHEME}://document/{documentId:D}/item/{itemId:D}";
  }

  /// <summary>
  /// Determines whether the target is a document/item link.
  /// </summary>
  public static bool IsProjectTarget([NotNullWhen(true)] string? target)
  {
    // The scheme match ignores case, and a null target is never a link target.
    return target?.StartsWith($"{SCHEME}://", StringComparison.OrdinalIgnoreCase) == true;
  }

  /// <summary>
  /// Tries to parse the target as a document/item link.
  /// </summary>
  /// <param name="target">
  /// The target to parse.
  /// </param>
  /// <param name="documentId">
  /// The GUID of the document.
  /// </param>
  /// <param name="itemId">
  /// The GUID of the item. Null if the link is for a document.
  /// </param>
  /// <returns>
  /// True if the target was successfully parsed, otherwise false.
  /// </returns>
  public static bool TryParse(string? target, out Guid documentId, out Guid? itemId)
  {
    documentId = Guid.Empty;
    itemId = null;

    if (!IsProjectTarget(target))
      return false;

    // This skips the scheme and its "://" suffix, which together take scheme length plus 3
    // characters.
    string value = target[(SCHEME.Length + 3)..];

    // Any query or fragment is dropped before the path is split, so "?x" or "#y" after the item id
    // still parses.
    int queryOrFragmentIndex = value.IndexOfAny(['?', '#']);
    if (queryOrFragmentIndex >= 0)
      value = value[..queryOrFragmentIndex];

    // Empty segments are removed, so doubled or trailing slashes are tolerated. Only the forms
    // document/{id} and document/{id}/item/{id} are accepted.
    string[] segments = value.Split('/', StringSplitOptions.RemoveEmptyEntries);
    if (segments.Length is not 2 and not 4)
      return false;
    if (!segments[0].Equals("document", StringComparison.OrdinalIgnoreCase))
      return false;
    if (!Guid.TryParse(segments[1], out documentId))
      return false;

    if (segments.Length is 4)
    {
      if (!segments[2].Equals("item", StringComparison.OrdinalIgnoreCase))
        return false;
      if (!Guid.TryParse(segments[3], out Guid parsedItemId))
        return false;

      itemId = parsedItemId;
    }

    return true;
  }
}
