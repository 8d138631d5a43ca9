using System.Xml.Linq;
using Utilities.DotNet.Collections;
using Utilities.DotNet.Exceptions;
using Utilities.DotNet.XML;

namespace PelteRa.Models.Common.RichText;

/// <summary>
/// Rich text table (block content containing table cells)
/// </summary>
public sealed class RichTextTable
:
  RichTextBlockStyleDef,
  IRichTextBlock
{
  //============================================================================================
  // D E F I N E S

  // P U B L I C   A T T R I B U T E S

  /// <summary>
  /// XML tag name of the rich text table element
  /// </summary>
  internal const string TAGNAME = "Table";

  //============================================================================================
  // M E M B E R S

  private readonly ListEx<RichTextTableColumn> m_columns = [];
  private readonly ListEx<RichTextTableRow> m_rows = [];

  //============================================================================================
  // P U B L I C   P R O P E R T I E S

  /// <summary>
  /// Gets the table columns.
  /// </summary>
  public IListEx<RichTextTableColumn> Columns => m_columns;

  /// <summary>
  /// Gets the table rows.
  /// </summary>
  public IListEx<RichTextTableRow> Rows => m_rows;

  //============================================================================================
  // C O N S T R U C T I O N

  /// <summary>
  /// Constructs an instance.
  /// </summary>
  public RichTextTable()
  {
  }

  /// <summary>
  /// Reads XML and construct an instance from it.
  /// </summary>
  ///
  /// <param name="sourceElement">
  /// Source XML element containing the rich text table element.
  /// </param>
  public RichTextTable(XElement sourceElement)
  : base(sourceElement)
  {
    // Column and Row children may appear in any order or interleaved; any other child element
    // aborts the load.
    foreach (XElement elem in sourceElement.Elements())
    {
      switch (elem.Name.LocalName)
      {
        case RichTextTableColumn.TAGNAME:
          m_columns.Add(new RichTextTableColumn(elem));
          break;

        case RichTextTableRow.TAGNAME:
          m_rows.Add(new RichTextTableRow(elem));
          break;

        default:
          throw new XmlFileProcessingException("Unsupported table content type: " + elem.Name.LocalName, elem);
      }
    }

    // The structure is checked only after all rows and columns have been read, because row spans
    // need the full row list.
    string? structureError = this.ValidateTableStructure();
    if (structureError is not null)
      throw new XmlFileProcessingException("Invalid table structure: " + structureError, sourceElement);
  }

  //============================================================================================
  // P U B L I C   M E T H O D S

  /// <inheritdoc/>
  public void CompactContents()
  {
    foreach (RichTextTableRow row in m_rows)
      row.CompactContents();
  }

  /// <inheritdoc/>
  public void SaveTo(XElement targetElement)
  {
    XElement element = new(TAGNAME);
    targetElement.Add(element);

    this.SaveStyleTo(element);

    foreach (RichTextTableColumn column in m_columns)
      column.SaveTo(element);

    foreach (RichTextTableRow row in m_rows)
      row.SaveTo(element);
  }

  //============================================================================================
  // P R I V A T E   M E T H O D S

  private string? ValidateTableStructure()
  {
    // A table with no rows is valid even if it has columns.
    if (m_rows.Count is 0)
      return null;

    int columnCount = m_columns.Count;
    // Each entry counts how many more rows the column is still covered by a cell from an earlier
    // row.
    uint[] remainingRowSpans = new uint[columnCount];

    for (int rowIndex = 0; rowIndex < m_rows.Count; rowIndex++)
    {
      RichTextTableRow row = m_rows[rowIndex];

      int column = 0;
      int cellIndex = 0;
      foreach (RichTextTableCell cell in row.Cells)
      {
        // Columns still covered from rows above are skipped, and one row is used up from their
        // remaining span.
        while (column < columnCount && remainingRowSpans[column] > 0)
        {
          remainingRowSpans[column]--;
          column++;
        }

        for (uint spanColumn = 0; spanColumn < cell.ColumnSpan; spanColumn++)
        {
          if (column >= columnCount)
            return $"Row {rowIndex + 1} has more defined cells than expected";
          if (remainingRowSpans[column] > 0)
            return $"Row {rowIndex + 1} has overlapping cells at cell {cellIndex + 1} / column {column + 1} (incorrect row or column spans)";

          // Each covered column reserves RowSpan - 1 further rows; a RowSpan of 0 would underflow
          // this unsigned value to a very large span.
          remainingRowSpans[column] = cell.RowSpan - 1;
          column++;
        }

        cellIndex++;
      }

      // Columns left over at the end of a row must be covered by an earlier row span; otherwise
      // the row has too few cells. For example, with 3 columns, a cell with RowSpan 2 in column 1
      // lets the next row hold only 2 cells.
      while (column < columnCount)
      {
        if (remainingRowSpans[column] > 0)
          remainingRowSpans[column]--;
        else
          return $"Row {rowIndex + 1} has less defined cells than expected";

        column++;
      }
    }

    // After the last row, any remaining span means a cell reaches past the bottom of the table.
    for (int column = 0; column < columnCount; column++)
    {
      if (remainingRowSpans[column] > 0)
        return $"Row span beyond table size detected at column {column + 1}";
    }

    return null;
  }
}
