/*
 * Checks the three document text extractors. The inputs are a PDF built in memory with PdfPig's
 * PdfDocumentBuilder, a .docx produced by DocxWriter and read back by DocxTextExtractor, and a
 * legacy Word binary assembled byte by byte into a compound file with CompoundFileWriter. Each
 * test writes into the TempDir folder and compares the extracted text exactly.
 */
using System.Text;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace PelteRa.Assessment.Parsers.Tests;

public class DocumentTextTests : TempDir
{
    [Fact]
    public void PdfPagesAreJoinedByABlankLineAndEmptyPagesAddNothing()
    {
        // The document has three pages, the middle one empty. The expected text has one blank line
        // between the two written pages, so the empty page adds neither text nor a separator,
        // while PageCount still counts it.
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        builder.AddPage(PageSize.A4).AddText("First page", 12, new PdfPoint(50, 700), font);
        builder.AddPage(PageSize.A4);
        builder.AddPage(PageSize.A4).AddText("Third", 12, new PdfPoint(50, 700), font);
        string path = Write("doc.pdf", builder.Build());

        Assert.Equal("First page\n\nThird", PdfTextExtractor.Extract(path));
        Assert.Equal(3, PdfTextExtractor.PageCount(path));
    }

    [Fact]
    public void DocxWrittenByDocxWriterReadsBackToTheSameText()
    {
        const string text = "# Findings\n\n  indented line\twith tab\nlast";
        string path = Path.Combine(Root, "answer.docx");
        // Leading spaces, a tab and a blank line must all survive the round trip.
        DocxWriter.Save(path, text);
        Assert.Equal(text, DocxTextExtractor.Extract(path));
    }

    [Fact]
    public void DocTextFollowsThePieceTableAndKeepsOnlyFieldResults()
    {
        // Piece 1 is 8-bit cp1252 text (0x80 is the euro sign), piece 2 UTF-16 with a PAGE field.
        byte[] piece1 = Encoding.Latin1.GetBytes("Price 5\u0080\r");
        byte[] piece2 = Encoding.Unicode.GetBytes("Größe \u0013 PAGE \u00142\u0015\rfootnote");
        // Piece 1 holds 9 one-byte characters, so cp1 is 9. Piece 2 holds 25 two-byte characters,
        // so cp2 is 34. ccpText is then 26, which leaves "footnote" outside the main text.
        int cp1 = piece1.Length, cp2 = cp1 + piece2.Length / 2;
        int ccpText = cp2 - "footnote".Length;

        // The WordDocument stream holds the header fields set below and the two pieces' bytes at
        // offsets 1024 and 1100.
        var word = new byte[1536];
        CompoundFileWriter.Put16(word, 0, 0xA5EC);
        CompoundFileWriter.Put16(word, 0x0A, 0x0200);               // fWhichTblStm: 1Table
        CompoundFileWriter.Put16(word, 32, 14);                      // csw
        CompoundFileWriter.Put16(word, 62, 22);                      // cslw
        CompoundFileWriter.Put32(word, 64 + 3 * 4, (uint)ccpText);   // ccpText
        CompoundFileWriter.Put16(word, 152, 93);                     // cbRgFcLcb
        CompoundFileWriter.Put32(word, 154 + 33 * 8, 0);             // fcClx
        // The 33 bytes are a 5-byte header plus the piece table: three 4-byte character positions
        // and two 8-byte piece descriptors.
        CompoundFileWriter.Put32(word, 154 + 33 * 8 + 4, 5 + 3 * 4 + 2 * 8); // lcbClx
        piece1.CopyTo(word, 1024);
        piece2.CopyTo(word, 1100);

        // The 1Table stream holds the Clx at offset 0: a 0x02 marker, the piece table's length 28,
        // the positions 0, cp1 and cp2, then the two descriptors, each with its file offset two
        // bytes in.
        var table = new byte[64];
        table[0] = 0x02;
        CompoundFileWriter.Put32(table, 1, 3 * 4 + 2 * 8);
        CompoundFileWriter.Put32(table, 5, 0);
        CompoundFileWriter.Put32(table, 9, (uint)cp1);
        CompoundFileWriter.Put32(table, 13, (uint)cp2);
        // Bit 30 marks piece 1 as 8-bit text, whose offset is stored doubled. Piece 2 gives its
        // byte offset 1100 plainly and is read as UTF-16.
        CompoundFileWriter.Put32(table, 17 + 2, 0x40000000u | (1024 * 2));
        CompoundFileWriter.Put32(table, 25 + 2, 1100);
        string path = Write("legacy.doc", CompoundFileWriter.Build(("WordDocument", word), ("1Table", table)));

        // Carriage returns become newlines and 0x80 decodes to €. The field code between the 0x13
        // and 0x14 marks is dropped while its result 2 is kept. The last paragraph mark adds no
        // trailing newline, and the footnote past ccpText is left out.
        Assert.Equal("Price 5€\nGröße 2", DocTextExtractor.Extract(path));
    }
}
