namespace PelteRa.Export.Pdf.StructuredDocuments.Helpers;

#region RECORDS: Rich-text render settings

/// <summary>
///   Everything the rich-string renderer needs besides the string itself: the body size, how tall an
///   embedded image may be, the document id, the bookmark lookup for items and the document-name resolver.
/// </summary>
internal sealed record RichTextRenderSettings(
        double                    FontSize,
        double                    MaxImageHeight,
        Guid                      DocumentId,
        Func<Guid, string>        BookmarkForItem,
        Func<Guid, string?>       DocumentNameResolver);
#endregion
