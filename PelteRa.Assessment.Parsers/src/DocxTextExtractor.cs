using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace PelteRa.Assessment.Parsers;

public static class DocxTextExtractor
{
    /// <summary>Body text of a .docx, one line per paragraph (table cells included, in document
    /// order); tabs and breaks inside a paragraph keep their meaning.</summary>
    public static string Extract(string path)
    {
        using var doc = WordprocessingDocument.Open(path, false);
        var body = doc.MainDocumentPart?.Document?.Body;
        if (body == null)
            return string.Empty;
        var lines = new List<string>();
        foreach (Paragraph paragraph in body.Descendants<Paragraph>())
        {
            var sb = new System.Text.StringBuilder();
            foreach (var element in paragraph.Descendants())
            {
                switch (element)
                {
                    case Text text: sb.Append(text.Text); break;
                    case TabChar: sb.Append('\t'); break;
                    case Break: sb.Append('\n'); break;
                }
            }
            lines.Add(sb.ToString());
        }
        return string.Join("\n", lines);
    }
}
