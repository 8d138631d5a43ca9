using PelteRa.Export.Pdf.StructuredDocuments.Helpers;
using PelteRa.Models.Components.StructuredDocuments;

using MigraDocCore.Rendering;

using PdfSharpCore.Fonts;

namespace PelteRa.Export.Pdf.StructuredDocuments;

public static class StructuredDocumentPdfExport
{
    public static void SaveAs(string filePath, PdfExportContext context)
    {
        // Compose the whole document in memory first so that a failed export never
        // clobbers an existing file, and the final write goes through a temp file
        // that is moved into place only once the bytes are complete.
        var bytes = ToBytes(context);
        var folder = Path.GetDirectoryName(Path.GetFullPath(filePath)) ?? ".";
        Directory.CreateDirectory(folder);
        // The temp file sits in the target folder so the move stays on one volume; the GUID keeps
        // concurrent exports apart.
        var tempPath = Path.Combine(folder, $".{Path.GetFileName(filePath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllBytes(tempPath, bytes);
            // Replaces any existing target in one step once the bytes are fully on disk.
            File.Move(tempPath, filePath, overwrite: true);
        }
        finally
        {
            // After a successful move the temp file no longer exists; this only cleans up when the
            // write or move failed.
            if (File.Exists(tempPath))
            {
                try { File.Delete(tempPath); } catch { }
            }
        }
    }

    public static byte[] ToBytes(PdfExportContext context)
    {
        var doc = MigraDocGenerator.GenerateDocument(context);

        // Lets PDFsharp resolve the fonts the document names to installed ones; set before
        // rendering needs fonts.
        GlobalFontSettings.FontResolver = ExportFontResolver.Instance;

        var renderer = new PdfDocumentRenderer(true)
        {
            Document = doc
        };
        renderer.RenderDocument();
        // Creator is set after rendering, so it goes into the saved PDF metadata.
        renderer.PdfDocument.Info.Creator = string.IsNullOrWhiteSpace(context.AppVersion)
            ? "PelteRa"
            : "PelteRa " + context.AppVersion;

        using var stream = new MemoryStream();
        renderer.PdfDocument.Save(stream, false);
        return stream.ToArray();
    }

    /// <summary>
    /// The template stream is accepted but not passed on; default context settings are used.
    /// </summary>
    public static void SaveAs(string filePath, IStructuredDocument document,
        IEnumerable<IAttributesExportConfiguration> attributesConfig, Stream? template = null)
    {
        SaveAs(filePath, MigraDocGenerator.DefaultContext(document, attributesConfig));
    }
}
