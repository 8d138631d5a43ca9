using DocumentFormat.OpenXml.Packaging;

namespace PelteRa.Assessment.Parsers;

/// <summary>Pictures embedded in Office packages (.docx, .xlsx), as the raw bytes of their image
/// parts.</summary>
public static class DocumentImageExtractor
{
    public sealed record EmbeddedImage(string Name, string MediaType, byte[] Data);

    /// <summary>
    /// Image types a vision model reads; other pictures (EMF, WMF, TIFF) are left out.
    /// </summary>
    private static readonly HashSet<string> ReadableMediaTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "image/png", "image/jpeg", "image/gif", "image/webp"
    };

    public static bool IsSupportedContainer(string path)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        return ext == ".docx" || ext == ".xlsx";
    }

    /// <summary>Every readable image part of the package once, in part order, named by its file
    /// name inside the package.</summary>
    public static IReadOnlyList<EmbeddedImage> Extract(string path)
    {
        using OpenXmlPackage package = Path.GetExtension(path).ToLowerInvariant() == ".xlsx"
            ? SpreadsheetDocument.Open(path, false)
            : WordprocessingDocument.Open(path, false);
        var images = new List<EmbeddedImage>();
        var seen = new HashSet<Uri>();
        foreach (ImagePart part in package.GetAllParts().OfType<ImagePart>())
        {
            // One picture shown twice is stored as one part, reached from more than one place.
            if (!seen.Add(part.Uri) || !ReadableMediaTypes.Contains(part.ContentType))
                continue;
            using var stream = part.GetStream(FileMode.Open, FileAccess.Read);
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            images.Add(new EmbeddedImage(Path.GetFileName(part.Uri.OriginalString), part.ContentType, ms.ToArray()));
        }
        return images;
    }
}
