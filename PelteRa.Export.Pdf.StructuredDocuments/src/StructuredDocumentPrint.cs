/*
 * Builds the MigraDoc document for an export context and opens a print preview titled with its
 * effective title; the other overload first builds a default context from a document and its
 * attribute configurations.
 */
using PelteRa.Export.Pdf.StructuredDocuments.Helpers;
using PelteRa.Models.Components.StructuredDocuments;

namespace PelteRa.Export.Pdf.StructuredDocuments;

public static class StructuredDocumentPrint
{
    public static void Print(PdfExportContext context)
    {
        MigraDocPrint.OpenPrintPreview(MigraDocGenerator.GenerateDocument(context), context.EffectiveTitle);
    }

    public static void Print(IStructuredDocument document, IEnumerable<IAttributesExportConfiguration> attributesConfig,
        Stream? template = null)
    {
        Print(MigraDocGenerator.DefaultContext(document, attributesConfig));
    }
}
