/*
 * Opens a PDF with PdfPig and joins each page's trimmed text, separated by blank lines, skipping
 * pages with no visible text.
 */
using System.Text;

using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace PelteRa.Assessment.Parsers;

public static class PdfTextExtractor
{
    public static string Extract(string path)
    {
        using var doc = PdfDocument.Open(path);
        var sb = new StringBuilder();
        foreach (Page page in doc.GetPages())
        {
            string text;
            // If content-order extraction throws, the page's raw text is used instead.
            try { text = ContentOrderTextExtractor.GetText(page); }
            catch { text = page.Text; }
            if (!string.IsNullOrWhiteSpace(text))
            {
                if (sb.Length > 0) sb.Append("\n\n");
                sb.Append(text.Trim());
            }
        }
        return sb.ToString();
    }

    public static int PageCount(string path)
    {
        using var doc = PdfDocument.Open(path);
        return doc.NumberOfPages;
    }
}
