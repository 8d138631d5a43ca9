/*
 * Renders a certificate-style markdown text to PDF with MarkdownPdfWriter.ToBytes and reads it
 * back with PdfPig. It checks the document title, the words of the first page and the fonts used
 * for bold and code text.
 */
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace PelteRa.Export.Pdf.StructuredDocuments.Tests;

/// <summary>
/// The evidence-pack certificate markdown rendered by MarkdownPdfWriter.
/// </summary>
public sealed class MarkdownPdfWriterTests
{
    [Fact]
    public void CertificateMarkdownComesOutAsHeadingsListsTablesAndCode()
    {
        const string markdown = "# Evidence pack — Brakes\n\nThis certificate covers **one** baseline.\n\n"
            + "- **Project:** Brakes\n- **Baselines in this pack:** 1\n\n## Baselines\n\n1. v1\n2. v2\n\n"
            + "| Baseline | Hash |\n|---|---|\n| v1 | 0a1b |\n\n```\nsha256sum manifest.json\n```\n";

        using PdfDocument pdf = PdfDocument.Open(MarkdownPdfWriter.ToBytes(markdown));

        Page page = pdf.GetPage(1);
        // Words are joined with single spaces, so the markup is checked by what survives. The **
        // markers are gone, the dash list becomes a • bullet, numbered items keep their numbers,
        // and table rows read as their cell texts.
        string text = string.Join(" ", page.GetWords().Select(w => w.Text));
        // The PDF title is taken from the first heading.
        Assert.Equal("Evidence pack — Brakes", pdf.Information.Title);
        foreach (string part in new[] { "Evidence pack — Brakes", "This certificate covers one baseline.", "• Project: Brakes",
                                        "Baselines", "1. v1", "2. v2", "Baseline Hash", "v1 0a1b", "sha256sum manifest.json" })
        {
            Assert.Contains(part, text);
        }
        // Consolas is set in DejaVu Sans Mono where it is missing.
        Assert.EndsWith("+DejaVu Sans,Bold", page.GetWords().First(w => w.Text == "one").Letters[0].FontName);
        Assert.EndsWith("+DejaVu Sans Mono", page.GetWords().First(w => w.Text == "sha256sum").Letters[0].FontName);
    }
}
