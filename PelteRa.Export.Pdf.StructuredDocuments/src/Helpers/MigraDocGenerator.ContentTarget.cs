/*
 * Wraps either a MigraDoc section or a table cell behind one set of add methods, so the same code
 * can place paragraphs and tables in either, and carries the width available at that place.
 */
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;

namespace PelteRa.Export.Pdf.StructuredDocuments.Helpers;

/// <summary>
/// Where reflowed paragraphs and tables land: directly on a section, or inside a table cell.
/// </summary>
internal readonly struct ContentTarget
{
    private readonly Section? m_section;

    private readonly Cell? m_cell;

    public ContentTarget(Section section, double width)
    {
        m_section = section;
        m_cell = null;
        Width = width;
    }

    public ContentTarget(Cell cell, double width)
    {
        m_section = null;
        m_cell = cell;
        Width = width;
    }

    public double Width { get; }

    public bool IsCell => m_cell is not null;

    public Paragraph AddParagraph() => m_cell is null ? m_section!.AddParagraph() : m_cell.AddParagraph();

    public Paragraph AddParagraph(string text) => m_cell is null ? m_section!.AddParagraph(text) : m_cell.AddParagraph(text);

    public Table AddTable() => m_cell is null ? m_section!.AddTable() : m_cell.Elements.AddTable();

    /// <summary>
    /// Keeps the same section or cell and subtracts by from the width, but never goes below 40: a
    /// width of 100 narrowed by 80 gives 40, not 20.
    /// </summary>
    public ContentTarget Narrowed(double by)
    {
        var width = Math.Max(40.0, Width - by);
        return m_cell is null ? new ContentTarget(m_section!, width) : new ContentTarget(m_cell, width);
    }
}
