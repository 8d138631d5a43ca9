/*
 * Converts between .xlsx workbooks and a JSON shape of named sheets, each holding a header row and
 * body rows of strings. On read, ReadSheets lazily yields one string grid per worksheet, with
 * CellText resolving each cell's text and ColumnIndex placing it in its column; ToJson then splits
 * each grid into headers and rows, and RowCount counts body rows only. On write, the JSON is
 * parsed and every row becomes a row of inline-string cells, and an empty Sheet1 is added when no
 * sheet was produced.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace PelteRa.Assessment.Parsers;

/// <summary>
/// Executed <c>.xlsx</c> codec. Reads turn every sheet's literal cell text
/// into a JSON <c>{sheets:[{name, headers, rows}]}</c> header+body shape;
/// writes emit a minimal OOXML workbook via the
/// <c>DocumentFormat.OpenXml</c> SDK, every value an inline string so
/// export bytes are deterministic.
/// </summary>
public static class XlsxCodec
{
    public static string ToJson(string path)
    {
        // ReadSheets is a lazy iterator over this document, so it must be fully enumerated inside
        // ToJson before the using disposes the package.
        using var doc = SpreadsheetDocument.Open(path, false);
        return ToJson(doc);
    }

    /// <summary>Body rows its reader yields across all sheets (header excluded).</summary>
    public static int RowCount(string path)
    {
        using var doc = SpreadsheetDocument.Open(path, false);
        int rows = 0;
        foreach (var (_, grid) in ReadSheets(doc))
        {
            // The first row of each grid is the header, so a 5-row sheet adds 4, and an empty
            // sheet adds 0 rather than -1.
            rows += grid.Count > 0 ? grid.Count - 1 : 0;
        }
        return rows;
    }

    /// <summary>Header+body rows of every sheet, in workbook order,
    /// literal cell text. Column-aware: cells are placed at their OOXML
    /// reference column, with gaps padded by empty strings.</summary>
    private static string ToJson(SpreadsheetDocument doc)
    {
        var arr = new JsonArray();
        foreach (var (name, grid) in ReadSheets(doc))
        {
            var headers = new JsonArray();
            var rows = new JsonArray();
            // A sheet with no rows is still emitted, with empty headers and rows arrays.
            if (grid.Count > 0)
            {
                foreach (var h in grid[0])
                {
                    headers.Add(h);
                }

                for (int i = 1; i < grid.Count; i++)
                {
                    var row = new JsonArray();
                    foreach (var c in grid[i])
                    {
                        row.Add(c);
                    }

                    rows.Add(row);
                }
            }

            arr.Add(new JsonObject { ["name"] = name, ["headers"] = headers, ["rows"] = rows });
        }

        return new JsonObject { ["sheets"] = arr }.ToJsonString();
    }

    private static IEnumerable<(string Name, List<List<string>> Grid)> ReadSheets(SpreadsheetDocument doc)
    {
        var wbPart = doc.WorkbookPart;
        if (wbPart?.Workbook?.Sheets == null)
        {
            yield break;
        }

        // This can be null when the workbook has no shared string part; CellText then returns
        // empty text for shared-string cells.
        var sst = wbPart.SharedStringTablePart?.SharedStringTable;
        foreach (var sheet in wbPart.Workbook.Sheets.Elements<Sheet>())
        {
            var relId = sheet.Id?.Value;
            // Entries whose relationship id is missing or does not resolve to a WorksheetPart are
            // skipped, so the output can list fewer sheets than the workbook declares.
            if (relId == null || wbPart.GetPartById(relId) is not WorksheetPart wsPart)
            {
                continue;
            }

            var grid = new List<List<string>>();
            var sheetData = wsPart.Worksheet.Elements<SheetData>().FirstOrDefault();
            if (sheetData != null)
            {
                // Row indices are not read, so rows missing from the file are collapsed rather
                // than padded with blank rows.
                foreach (var row in sheetData.Elements<Row>())
                {
                    var cells = new List<string>();
                    foreach (var cell in row.Elements<Cell>())
                    {
                        var col = ColumnIndex(cell.CellReference?.Value);
                        // Padding example: one cell so far and a cell at D (col 3) adds two empty
                        // strings, then the cell lands at index 3. If col is already behind
                        // cells.Count, or the reference is missing or invalid, the cell is simply
                        // appended.
                        if (col >= 0)
                        {
                            while (cells.Count < col)
                            {
                                cells.Add(string.Empty);
                            }
                        }

                        cells.Add(CellText(cell, sst));
                    }

                    grid.Add(cells);
                }
            }

            yield return (sheet.Name?.Value ?? "Sheet", grid);
        }
    }

    private static string CellText(Cell cell, SharedStringTable? sst)
    {
        var raw = cell.CellValue?.InnerText ?? string.Empty;
        if (cell.DataType?.Value == CellValues.SharedString)
        {
            // The stored value is an index into the shared string table; a non-numeric or
            // out-of-range index gives empty text. ElementAtOrDefault walks the table from the
            // start for every such cell.
            return int.TryParse(raw, out var i) && sst != null
                ? sst.Elements<SharedStringItem>().ElementAtOrDefault(i)?.InnerText ?? string.Empty
                : string.Empty;
        }

        if (cell.DataType?.Value == CellValues.Boolean)
        {
            // Only "1" reads as TRUE; any other stored value reads as FALSE.
            return raw == "1" ? "TRUE" : "FALSE";
        }

        if (cell.DataType?.Value == CellValues.InlineString)
        {
            return cell.InlineString?.InnerText ?? string.Empty;
        }

        // Numbers and other untyped cells return their stored text with no number format applied,
        // so a date stays its serial number.
        return raw;
    }

    // Last column a worksheet can address (XFD).
    private const int MaxColumns = 16384;

    /// <summary>Zero-based column index from an OOXML cell reference
    /// (<c>"B7"</c> → 1); −1 for a reference with no column letters or
    /// one past the last worksheet column.</summary>
    private static int ColumnIndex(string? cellReference)
    {
        if (string.IsNullOrEmpty(cellReference))
        {
            return -1;
        }

        int col = 0;
        bool any = false;
        foreach (var ch in cellReference!)
        {
            if (ch is >= 'A' and <= 'Z')
            {
                // Letters are read as a base-26 number with digits 1–26: "AB" gives 1×26+2 = 28,
                // returned as 27. Lowercase letters count the same, and the first digit ends the
                // scan.
                col = (col * 26) + (ch - 'A' + 1);
                any = true;
            }
            else if (ch is >= 'a' and <= 'z')
            {
                col = (col * 26) + (ch - 'a' + 1);
                any = true;
            }
            else
            {
                break;
            }

            // The limit is checked after every letter, so a long run of letters returns -1 before
            // the int can overflow.
            if (col > MaxColumns)
            {
                return -1;
            }
        }

        return any ? col - 1 : -1;
    }

    public static byte[] ToBytes(string json)
    {
        using var ms = new MemoryStream();
        Write(ms, json);
        return ms.ToArray();
    }

    public static void Save(string path, string json)
    {
        using var fs = File.Create(path);
        Write(fs, json);
    }

    // Consumes either a single sheet object {name,headers,rows} or a
    // {sheets:[...]} workbook; each sheet maps to a worksheet.
    private static void Write(Stream stream, string json)
    {
        var root = JsonNode.Parse(json)!.AsObject();
        // Without a "sheets" array, the whole root is written as one sheet. The clone is needed
        // because a JsonNode can belong to only one parent array.
        var sheets = root["sheets"] as JsonArray ?? new JsonArray(root.DeepClone());
        using var doc = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook);
        var wbPart = doc.AddWorkbookPart();
        wbPart.Workbook = new Workbook();
        var sheetsEl = wbPart.Workbook.AppendChild(new Sheets());

        uint sheetId = 1;
        foreach (var node in sheets)
        {
            if (node is not JsonObject sheet)
            {
                // Non-object entries are skipped and do not use up a sheet id.
                continue;
            }

            var sheetData = new SheetData();
            // An empty headers array writes no header row, so on reading back, the first body row
            // becomes the headers.
            if (sheet["headers"] is JsonArray headers && headers.Count > 0)
            {
                sheetData.Append(BuildRow(headers));
            }

            if (sheet["rows"] is JsonArray rows)
            {
                foreach (var row in rows)
                {
                    if (row is JsonArray ra)
                    {
                        sheetData.Append(BuildRow(ra));
                    }
                }
            }

            var wsPart = wbPart.AddNewPart<WorksheetPart>();
            wsPart.Worksheet = new Worksheet(sheetData);
            // SheetId counts only the sheets actually written; an unnamed sheet becomes "Sheet"
            // plus that id.
            sheetsEl.Append(new Sheet
            {
                Id = wbPart.GetIdOfPart(wsPart),
                SheetId = sheetId,
                Name = sheet["name"]?.GetValue<string>() ?? $"Sheet{sheetId}",
            });
            sheetId++;
        }

        // A sheetId still at 1 means nothing was written, so an empty Sheet1 is added and the
        // output always has at least one sheet.
        if (sheetId == 1)
        {
            var ws = wbPart.AddNewPart<WorksheetPart>();
            ws.Worksheet = new Worksheet(new SheetData());
            sheetsEl.Append(new Sheet
            {
                Id = wbPart.GetIdOfPart(ws),
                SheetId = 1u,
                Name = "Sheet1",
            });
        }

        wbPart.Workbook.Save();
    }

    private static Row BuildRow(JsonArray cells)
    {
        var row = new Row();
        foreach (var node in cells)
        {
            var text = CellToString(node);
            // No CellReference is set, so cells are positional; ColumnIndex returns -1 for them on
            // read and they are appended in order. Space Preserve keeps leading and trailing
            // whitespace.
            row.Append(new Cell
            {
                DataType = CellValues.InlineString,
                InlineString = new InlineString(new Text(text) { Space = SpaceProcessingModeValues.Preserve })
            });
        }

        return row;
    }

    /// <summary>
    /// JSON strings are used as is. Other values use their JSON text, so 3.5 gives "3.5" and true
    /// gives "true". Nested arrays and objects are written as JSON text, and null gives an empty
    /// string.
    /// </summary>
    private static string CellToString(JsonNode? n) =>
        n is JsonValue v
            ? v.TryGetValue<string>(out var s) ? s ?? string.Empty : v.ToJsonString().Trim('"')
            : n?.ToJsonString() ?? string.Empty;
}
