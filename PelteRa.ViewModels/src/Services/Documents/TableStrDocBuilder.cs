using System.Text;
using System.Text.Json.Nodes;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Components.StructuredDocuments.Items;
using PelteRa.Models.Projects;

namespace PelteRa.ViewModels.Services.Documents;

/// <summary>
///   Turns a tabular table (columns + string cells) into a native .str
///   StructuredDocument file in the currently open project: typed schema
///   attributes built from the columns, one item per row.
/// </summary>
public sealed class TableStrDocBuilder
{
    const int MAX_REPORTED_NOTES = 10;

    readonly IProjectItemContainer m_container;

    public TableStrDocBuilder(IProjectItemContainer container)
    {
        m_container = container;
    }

    /// <summary>
    ///   Creates `fileName.str` under the container with:
    ///   • one `Row` structured-item type built from the columns (a Selection
    ///     column without choices gets the distinct cell values as choices),
    ///   • `rows.Count` items filled row-by-row,
    ///   and saves the document. Runs on the UI dispatcher — the .str
    ///   document model observes WPF dispatcher properties.
    /// </summary>
    /// <returns>A human-readable status line.</returns>
    public string Build(string fileName, IReadOnlyList<ColumnSpec> columns, IReadOnlyList<IReadOnlyList<string>> rows)
        => OnUiThread(() => BuildCore(fileName, columns, rows));

    /// <summary>
    ///   Declares the imported columns as real schema attributes (typed + enum
    ///   choices) on top of the document's "Default" item type. The items are
    ///   then created from that type and the imported columns are filled in
    ///   beside its own attributes.
    /// </summary>
    public string BuildOntoDefaultType(string fileName, IReadOnlyList<ColumnSpec> columns, IReadOnlyList<IReadOnlyList<string>> rows, IFormatProvider? numberFormat = null, bool keepDefaultAttributes = true)
        => OnUiThread(() => BuildOntoDefaultTypeCore(fileName, columns, rows, numberFormat, keepDefaultAttributes));

    /// <summary>All-string convenience overload (headers with PlainText type).</summary>
    public string Build(string fileName, IReadOnlyList<string> headers, IReadOnlyList<IReadOnlyList<string>> rows)
    {
        // Every header becomes a PlainText column, and the rows go onto the "Default" type with
        // its attributes kept, not into a separate "Row" type.
        var columns = headers.Select(h => new ColumnSpec(h, "PlainText")).ToList();
        return BuildOntoDefaultType(fileName, columns, rows);
    }

    /// <summary>
    ///   Parses the shared <c>columns</c> + <c>rows</c> tool-argument contract
    ///   used by the table import/export tools:
    ///   <code>{ path, columns:[{name, type?, choices?, maxLength?, expression?}], rows:[ [..], .. ] }</code>
    /// </summary>
    public static (string Path, List<ColumnSpec> Columns, List<IReadOnlyList<string>> Rows)
        ParseToolArguments(JsonObject o)
    {
        var columns = ParseColumnSpecs(o["columns"] as JsonArray);

        var rows = new List<IReadOnlyList<string>>();
        if (o["rows"] is JsonArray rowArray)
        {
            foreach (var rowNode in rowArray)
            {
                // Rows that are not arrays are skipped rather than added as empty rows. As a
                // result, row numbers in the notes count only the rows that were kept.
                if (rowNode is JsonArray cellArray)
                {
                    rows.Add(cellArray
                        .Select(cell => cell switch
                        {
                            JsonValue v => v.TryGetValue(out string? s) ? s : v.ToJsonString().Trim('"'),
                            _ => cell?.ToJsonString() ?? string.Empty
                        })
                        .ToList());
                }
            }
        }

        // A missing path gives an empty string here. GetValue<string> throws if path is present
        // but is not a string.
        return (o["path"]?.GetValue<string>() ?? string.Empty, columns, rows);
    }

    /// <summary>
    ///   Parses a tool-call <c>columns</c> array
    ///   (<c>[{ "name": "Title", "type": "PlainText" }, …]</c>) into column
    ///   specs; an absent array yields an empty list.
    /// </summary>
    public static List<ColumnSpec> ParseColumnSpecs(JsonArray? columnArray)
    {
        var columns = new List<ColumnSpec>();
        if (columnArray is null)
        {
            return columns;
        }

        foreach (var node in columnArray)
        {
            if (node is not JsonObject col)
            {
                continue;
            }

            List<string>? choices = null;
            if (col["choices"] is JsonArray choiceArray)
            {
                choices = choiceArray
                    .Select(ch => ch?.GetValue<string>() ?? string.Empty)
                    .Where(ch => ch.Length > 0)
                    .ToList();
            }

            columns.Add(new ColumnSpec(
                col["name"]?.GetValue<string>() ?? string.Empty,
                col["type"]?.GetValue<string>() ?? nameof(EAttributeDataType.PlainText),
                choices,
                col["maxLength"]?.GetValue<int>(),
                col["expression"]?.GetValue<string>()));
        }

        return columns;
    }

    internal static StructuredDocumentSchemaBuilder.AttributeSpec ToSchemaSpec(ColumnSpec column, IEnumerable<string> columnValues)
    {
        // The non-null assertion relies on ValidateColumns having rejected unknown type names
        // first. An unrecognised type throws here.
        var type = ParseType(column.Type)!.Value;
        var choices = column.Choices;
        if (type == EAttributeDataType.Selection)
        {
            if (choices is null || choices.Count == 0)
            {
                // Infer the choices from the distinct non-empty values (sorted case-insensitively).
                choices = columnValues
                    .Select(v => v.Trim())
                    .Where(v => v.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(v => v, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (choices.Count == 0)
                {
                    // A Selection attribute needs at least one choice. This placeholder keeps a
                    // column whose cells are all blank or whitespace declarable.
                    choices = new[] { "—" };
                }
            }
        }
        // A column with blank cells allows an empty selection, so those cells stay empty rather
        // than taking the first choice.
        return new StructuredDocumentSchemaBuilder.AttributeSpec(
            column.Name.Trim(), type, choices, column.MaxLength, Expression: column.Expression,
            AllowEmpty: columnValues.Any(string.IsNullOrWhiteSpace));
    }

    public static string? ValidateColumns(IReadOnlyList<ColumnSpec> columns)
    {
        if (columns.Count == 0)
        {
            return "Provide at least one column.";
        }

        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var column in columns)
        {
            if (string.IsNullOrWhiteSpace(column.Name))
            {
                return "Every column needs a non-empty name.";
            }

            // '[' / ']' are reserved for computed-column expressions
            // ([ColumnName]), so a literal name containing them could never be
            // referenced — reject rather than silently rename.
            if (column.Name.Contains('[') || column.Name.Contains(']'))
            {
                return $"Column '{column.Name}': names cannot contain brackets (they clash with computed expressions) — use parentheses instead.";
            }

            // Names are trimmed before the duplicate check, and the check ignores case, so "Title"
            // and " title " count as the same column. Attributes are later created under the
            // trimmed name.
            if (!seenNames.Add(column.Name.Trim()))
            {
                return $"Column name '{column.Name}' is duplicated.";
            }

            if (ParseType(column.Type) is null)
            {
                return $"Column '{column.Name}': unknown type '{column.Type}'. Valid types: PlainText, RichText, Integer, Real, Boolean, DateTime, Selection, Computed.";
            }

            // The Computed case is checked only after the type has parsed, so an unknown type is
            // always reported first.
            if (ParseType(column.Type) == EAttributeDataType.Computed && string.IsNullOrWhiteSpace(column.Expression))
            {
                return $"Column '{column.Name}': a Computed column needs an 'expression' (e.g. \"[A] - [B]\").";
            }
        }

        return null;
    }

    string BuildCore(string fileName, IReadOnlyList<ColumnSpec> columns, IReadOnlyList<IReadOnlyList<string>> rows)
    {
        var file = m_container.CreateFile(fileName, IFile.EFileType.StructuredDocument);
        var document = (IStructuredDocument)file.Document;

        // Declare the attribute schema from the selected columns.
        var schemaAttributes = columns.Select(c => ToAttributeSpec(c, columns, rows)).ToList();
        var rowType = StructuredDocumentSchemaBuilder.AddItemType(document, "Row", schemaAttributes);

        // Clean item area to prevent duplicates if re-imported into same file
        foreach (var item in document.Items.ToList())
        {
            document.RemoveItem(item);
        }

        // One item per row, filled by ordinal position (columns[i] ↔ row[i]).
        var notes = new List<string>();
        var rowNumber = 0;
        foreach (var cells in rows)
        {
            rowNumber++;
            var item = document.CreateItem(rowType);
            document.AddItem(item);

            // Filling stops at whichever is shorter, the column list or the row. Missing cells
            // keep the item-type default.
            for (var i = 0; i < columns.Count && i < cells.Count; ++i)
            {
                SetCell(item, columns[i], cells[i], rowNumber, notes);
            }
        }

        document.Save();

        var status = new StringBuilder();
        status.Append($"Created {file.Name} with {columns.Count} columns and {rows.Count} rows.");
        if (notes.Count > 0)
        {
            status.Append($" {notes.Count} cell(s) could not be converted and kept the default value: ");
            status.Append(string.Join("; ", notes.Take(MAX_REPORTED_NOTES)));
            // The status line lists at most MAX_REPORTED_NOTES notes and then gives a count for
            // the rest. For example, 14 notes show 10 entries followed by "… and 4 more".
            if (notes.Count > MAX_REPORTED_NOTES)
            {
                status.Append($"; … and {notes.Count - MAX_REPORTED_NOTES} more");
            }

            status.Append('.');
        }

        return status.ToString();
    }

    static void RemoveUnimportedDefaults(IStructuredDocumentItemType defaultType, IReadOnlyList<string> imported)
    {
        var keep = new HashSet<string>(imported, StringComparer.OrdinalIgnoreCase);
        foreach (var ad in defaultType.AttributeDefinitions.ToList())
        {
            // The main-content attribute is always kept, even when keepDefaultAttributes is false
            // and the import does not supply it.
            if (!keep.Contains(ad.Name) && !ad.IsMainContent)
            {
                defaultType.RemoveAttributeDefinition(ad);
            }
        }
    }

    string BuildOntoDefaultTypeCore(string fileName, IReadOnlyList<ColumnSpec> columnSpecs, IReadOnlyList<IReadOnlyList<string>> rows, IFormatProvider? numberFormat, bool keepDefaultAttributes)
    {
        var file = m_container.CreateFile(fileName, IFile.EFileType.StructuredDocument);
        var document = (IStructuredDocument)file.Document;

        // The document's own "Default" item type, so the items carry the same
        // attributes as the user's other documents.
        var defaultType = document.Configuration.ItemTypes.First(t => t.Name == "Default");

        // Trim and pair columns with cells BEFORE creating the attributes so that
        // empty names (which are skipped) don't throw off the column index
        // alignment used when filling the items.
        var columns = columnSpecs.Select((spec, index) => (Column: spec with { Name = spec.Name.Trim() }, Index: index))
                                 .Where(c => c.Column.Name.Length > 0)
                                 .ToList();

        var columnNames = columns.Select(c => c.Column.Name).ToList();

        // Append the imported columns as typed attributes.
        var schemaAttributes = columns.Select(c => ToSchemaSpec(c.Column,
            rows.Select(row => c.Index < row.Count ? row[c.Index] : string.Empty))).ToList();
        // The attributes are added before the unimported defaults are removed. The imported names
        // are therefore in the keep set and are never removed.
        StructuredDocumentSchemaBuilder.AddAttributes(document, defaultType, schemaAttributes);

        // "Select instead of add": when the caller passed a full schema (keep=false),
        // drop any default attribute the import doesn't deliver so the imported
        // columns replace the template.
        if (!keepDefaultAttributes)
        {
            RemoveUnimportedDefaults(defaultType, columnNames);
        }

        // Clean item area so re-imports don't accumulate duplicate rows.
        foreach (var item in document.Items.ToList())
        {
            document.RemoveItem(item);
        }

        var notes = new List<string>();
        var rowNumber = 0;
        foreach (var cells in rows)
        {
            rowNumber++;
            var item = document.CreateItem(defaultType);
            document.AddItem(item);

            foreach (var (col, i) in columns)
            {
                // A short row leaves the trailing attributes at their default values without
                // adding a note. Extra cells beyond the last column are ignored.
                if (i >= cells.Count)
                {
                    continue;
                }

                TypedCellWriter.Write(item, col.Name, cells[i], $"row {rowNumber} '{col.Name}'", notes, numberFormat);
            }
        }

        document.Save();

        var status = new StringBuilder();
        // The count uses columnNames, so columns skipped for having a blank name are not included.
        status.Append($"Created {file.Name} with {columnNames.Count} columns and {rows.Count} rows.");
        if (notes.Count > 0)
        {
            status.Append($" {notes.Count} cell(s) could not be converted and kept the default value: ");
            status.Append(string.Join("; ", notes.Take(MAX_REPORTED_NOTES)));
            if (notes.Count > MAX_REPORTED_NOTES)
            {
                status.Append($"; … and {notes.Count - MAX_REPORTED_NOTES} more");
            }

            status.Append('.');
        }

        return status.ToString();
    }

    static StructuredDocumentSchemaBuilder.AttributeSpec ToAttributeSpec(
        ColumnSpec column,
        IReadOnlyList<ColumnSpec> columns,
        IReadOnlyList<IReadOnlyList<string>> rows)
    {
        // Finds the column by reference, not by value, because ColumnSpec is a record and two
        // columns with equal fields would compare equal; value equality would map both onto the
        // first matching index. A column instance that is not in the list gives -1, which makes
        // r[index] throw.
        var index = columns.ToList().FindIndex(c => ReferenceEquals(c, column));
        return ToSchemaSpec(column, rows.Where(r => index < r.Count).Select(r => r[index]));
    }

    static void SetCell(IStructuredDocumentItem item, ColumnSpec column, string cell, int rowNumber, List<string> notes)
    {
        // The attribute is looked up by the trimmed name, matching how ToSchemaSpec declared it.
        // The note, however, quotes the name as it was passed in.
        TypedCellWriter.Write(item, column.Name.Trim(), cell, $"row {rowNumber} '{column.Name}'", notes);
    }

    /// <summary>
    ///   Maps a human readable attribute data type name (case-insensitive) to
    ///   the <see cref="EAttributeDataType" /> enum, or null if unknown.
    /// </summary>
    static EAttributeDataType? ParseType(string type)
        => type.Trim().ToLowerInvariant() switch
        {
            "plaintext" or "text" or "string" => EAttributeDataType.PlainText,
            "richtext" => EAttributeDataType.RichText,
            "integer" or "int" => EAttributeDataType.Integer,
            "real" or "double" or "number" or "float" => EAttributeDataType.Real,
            "bool" or "boolean" => EAttributeDataType.Boolean,
            "timestamp" or "date" or "datetime" => EAttributeDataType.DateTime,
            "selection" or "enum" or "choice" => EAttributeDataType.Selection,
            "computed" => EAttributeDataType.Computed,
            _ => null
        };

    /// <summary>
    ///   Runs <paramref name="action"/> on the UI dispatcher.
    /// </summary>
    internal static T OnUiThread<T>(Func<T> action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;

        // With no WPF application, or when already on the UI thread, the action runs inline.
        // Calling dispatcher.Invoke from the UI thread is avoided and not needed.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            return action();
        }

        // Invoke blocks the calling thread until the UI thread has finished the build. Any
        // exception the build throws reaches this caller.
        return dispatcher.Invoke(action);
    }

    public sealed record ColumnSpec(
        string Name,
        string Type,
        IReadOnlyList<string>? Choices = null,
        int? MaxLength = null,
        string? Expression = null);
}
