/*
 * Turns a string into a new Word document, overwriting any file at the path: line endings become
 * "\n", and each line becomes one paragraph holding a single run.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace PelteRa.Assessment.Parsers;

/// <summary>Writes text as a plain .docx: one paragraph per line, whitespace kept.</summary>
public static class DocxWriter
{
    public static void Save(string path, string text)
    {
        using var stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite);
        using var document = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document);
        var mainPart = document.AddMainDocumentPart();
        var body = new Body();
        // Null text gives one empty paragraph; "a\r\nb\n" splits into "a", "b" and "", so a
        // trailing newline adds an empty last paragraph.
        foreach (string line in (text ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
        {
            body.Append(new Paragraph(new Run(new Text(line) { Space = SpaceProcessingModeValues.Preserve })));
        }
        mainPart.Document = new Document(body);
        mainPart.Document.Save();
    }
}
