/*
 * Converts CSV text to and from a JSON object holding a headers array and a rows array. Parse is
 * the one tokenizer: ToJsonFromText, RowCount and DetectDelimiter all use it. ToJson and RowCount
 * always parse with a comma, so DetectDelimiter only reports a guess. The reverse path, FromJson,
 * flattens the JSON into a table of strings and hands it to Write, which emits comma-separated
 * CRLF rows and quotes cells only when needed.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace PelteRa.Assessment.Core.Documents;

public static class CsvCodec
{
    public const char DEFAULT_DELIMITER = ',';

    public static string ToJson(string path) => ToJsonFromText(File.ReadAllText(path));

    public static string ToJsonFromText(string csv)
    {
        var table = Parse(csv);
        var headers = new JsonArray();
        var rows = new JsonArray();
        // The first parsed row becomes headers and every later row goes to rows as-is, so rows may
        // differ in length; empty input gives two empty arrays.
        if (table.Count > 0)
        {
            foreach (var cell in table[0])
                headers.Add(cell);
            for (int i = 1; i < table.Count; i++)
            {
                var row = new JsonArray();
                foreach (var cell in table[i])
                    row.Add(cell);
                rows.Add(row);
            }
        }
        var doc = new JsonObject
        {
            ["headers"] = headers,
            ["rows"] = rows,
        };
        return doc.ToJsonString();
    }

    public static int RowCount(string path)
    {
        var table = Parse(File.ReadAllText(path));
        // The first row is the header, so a header plus three data lines gives 3, and an empty
        // file gives 0.
        return table.Count > 0 ? table.Count - 1 : 0;
    }

    public static string FromJson(string json)
    {
        // Input must be a JSON object; a JSON null or any other kind throws here.
        var obj = JsonNode.Parse(json)!.AsObject();
        var headers = new List<string>();
        if (obj["headers"] is JsonArray headerArray)
            headers.AddRange(headerArray.Select(n => n?.GetValue<string>() ?? string.Empty));

        var table = new List<IReadOnlyList<string>>();
        // Headers lead the output only when at least one exists, so without them the first data
        // row comes first.
        if (headers.Count > 0)
            table.Add(headers);

        if (obj["rows"] is JsonArray rowArray)
        {
            foreach (var rowNode in rowArray)
            {
                // Row entries that are neither arrays nor objects are skipped.
                if (rowNode is JsonArray cells)
                {
                    table.Add(cells.Select(CellToString).ToList());
                }
                else if (rowNode is JsonObject dict)
                {
                    // Object rows follow header order, with missing keys as empty cells and extra
                    // keys dropped; without headers their values are taken in property order.
                    table.Add(headers.Count > 0
                        ? headers.Select(h => dict.TryGetPropertyValue(h, out var v) ? CellToString(v) : string.Empty).ToList()
                        : dict.Select(kv => CellToString(kv.Value)).ToList());
                }
            }
        }

        return Write(table);
    }

    public static void Save(string path, string json)
    {
        // UTF8Encoding(false) writes no byte order mark.
        File.WriteAllText(path, FromJson(json), new UTF8Encoding(false));
    }

    /// <summary>
    /// Tried in this order; on a full tie the earlier one keeps the win, since only a strictly
    /// better score replaces it.
    /// </summary>
    public static readonly IReadOnlyList<char> CANDIDATE_DELIMITERS = [',', ';', '\t', '|'];

    public static char DetectDelimiter(string csv)
    {
        if (string.IsNullOrEmpty(csv))
            return DEFAULT_DELIMITER;

        var best = DEFAULT_DELIMITER;
        // To win, a candidate's most common row width must be at least two fields; otherwise the
        // comma default stands.
        var bestFields = 1;
        var bestRowsAtFields = 0;

        foreach (var candidate in CANDIDATE_DELIMITERS)
        {
            var table = Parse(csv, candidate);
            if (table.Count == 0)
                continue;
            // This is the most common row width, with ties going to the wider width: widths
            // 3,3,3,1 give 3. For "a;b\n1;2" a comma gives width 1 and is skipped, and ';' gives
            // width 2 on two rows, so it wins.
            var fields = table.GroupBy(r => r.Count).OrderByDescending(g => g.Count()).ThenByDescending(g => g.Key).First().Key;
            if (fields < 2)
                continue;
            var rowsAtFields = table.Count(r => r.Count == fields);
            if (rowsAtFields > bestRowsAtFields || (rowsAtFields == bestRowsAtFields && fields > bestFields))
            {
                best = candidate;
                bestFields = fields;
                bestRowsAtFields = rowsAtFields;
            }
        }
        return best;
    }

    public static IReadOnlyList<IReadOnlyList<string>> Parse(string csv) => Parse(csv, DEFAULT_DELIMITER);

    public static IReadOnlyList<IReadOnlyList<string>> Parse(string csv, char delimiter)
    {
        // These characters already mean quoting or line ends to the scanner, so they cannot serve
        // as separators.
        if (delimiter is '"' or '\n' or '\r')
            throw new ArgumentException($"'{delimiter}' cannot separate CSV fields.", nameof(delimiter));

        var rows = new List<IReadOnlyList<string>>();
        if (string.IsNullOrEmpty(csv))
            return rows;

        var row = new List<string>();
        var cell = new StringBuilder();
        var inQuotes = false;
        var i = 0;
        while (i < csv.Length)
        {
            char c = csv[i];
            // Inside quotes, delimiters and line breaks are literal; a doubled quote adds one
            // quote and a single quote ends quoting.
            if (inQuotes)
            {
                if (c == '"')
                {
                    if (i + 1 < csv.Length && csv[i + 1] == '"')
                    {
                        cell.Append('"');
                        i += 2;
                        continue;
                    }
                    inQuotes = false;
                    i++;
                    continue;
                }
                cell.Append(c);
                i++;
                continue;
            }

            switch (c)
            {
                case '\r':
                    row.Add(cell.ToString());
                    cell.Clear();
                    rows.Add(row);
                    row = new List<string>();
                    // CRLF counts as one row end, and a lone CR also ends a row.
                    i += (i + 1 < csv.Length && csv[i + 1] == '\n') ? 2 : 1;
                    break;
                case '\n':
                    row.Add(cell.ToString());
                    cell.Clear();
                    rows.Add(row);
                    row = new List<string>();
                    i++;
                    break;
                default:
                    // A quote opens quoting anywhere in a cell, so a"b,c"d parses as the single
                    // cell ab,cd.
                    if (c == '"')
                    {
                        inQuotes = true;
                        i++;
                    }
                    else if (c == delimiter)
                    {
                        row.Add(cell.ToString());
                        cell.Clear();
                        i++;
                    }
                    else
                    {
                        cell.Append(c);
                        i++;
                    }
                    break;
            }
        }
        // A trailing line break has already closed the last row, so "a,b\n" gives one row, while
        // "a," gives [a, ""].
        if (cell.Length > 0 || row.Count > 0)
        {
            row.Add(cell.ToString());
            rows.Add(row);
        }
        return rows;
    }

    public static string Write(IEnumerable<IReadOnlyList<string>> rows)
    {
        var sb = new StringBuilder();
        foreach (var row in rows)
        {
            for (int i = 0; i < row.Count; i++)
            {
                if (i > 0)
                    sb.Append(DEFAULT_DELIMITER);
                sb.Append(Quote(row[i] ?? string.Empty));
            }
            // Every row, the last included, ends with CRLF.
            sb.Append("\r\n");
        }
        return sb.ToString();
    }

    private static string Quote(string s)
    {
        // Only the comma is tested, matching Write's fixed separator; he said "hi" becomes "he
        // said ""hi""".
        bool needsQuotes = s.IndexOfAny([DEFAULT_DELIMITER, '"', '\r', '\n']) >= 0;
        return needsQuotes ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    }

    private static string CellToString(JsonNode? n)
    {
        if (n is JsonValue v)
        {
            // Strings pass through unchanged; other values, such as true, keep their JSON text,
            // and a null node becomes empty.
            return v.TryGetValue<string>(out var s) ? s ?? string.Empty : v.ToJsonString().Trim('"');
        }
        return n?.ToJsonString() ?? string.Empty;
    }
}
