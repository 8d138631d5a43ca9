using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Components.StructuredDocuments.Items;
using PelteRa.Models.Projects;

namespace PelteRa.ViewModels.Services.Documents;

/// <summary>
///   Turns a list of document items (type, requirement ID, Markdown contents,
///   FuSa/Cyber flags, level and optional typed cells) into the items of a
///   native .strdoc StructuredDocument, on the document's "Default" item type
///   (ReqID, Contents, Type, FuSa, Cyber). Extra columns are declared on that
///   type as typed attributes and filled from each item's cells.
/// </summary>
public sealed class StrDocBuilder
{
    readonly IProjectItemContainer m_container;

    public StrDocBuilder(IProjectItemContainer container)
    {
        m_container = container;
    }

    /// <summary>
    ///   Creates `name.strdoc` under the container (`name_2`, `name_3`, … when
    ///   the name is taken), fills it with the items and saves it. Cells that
    ///   could not be converted are added to <paramref name="notes"/>.
    /// </summary>
    /// <returns>The name actually used, without the .strdoc extension.</returns>
    public string Build(string name, IReadOnlyList<DocItem> items, IReadOnlyList<TableStrDocBuilder.ColumnSpec>? columns = null, List<string>? notes = null)
        => TableStrDocBuilder.OnUiThread(() =>
        {
            var unique = name;
            for (var n = 2; m_container.ContainsItemNamed(unique + ".strdoc"); n++)
            {
                unique = $"{name}_{n}";
            }

            var file = m_container.CreateFile(unique, IFile.EFileType.StructuredDocument);
            Fill((IStructuredDocument)file.Document!, items, columns, notes ?? new List<string>());
            return unique;
        });

    /// <summary>
    ///   Replaces every item of an existing .strdoc by the given items (extra
    ///   columns are added to its item type when missing) and saves it.
    /// </summary>
    public void Rebuild(IFile file, IReadOnlyList<DocItem> items, IReadOnlyList<TableStrDocBuilder.ColumnSpec>? columns, List<string> notes)
        => TableStrDocBuilder.OnUiThread(() =>
        {
            if (file.Document is not IStructuredDocument document)
            {
                throw new InvalidOperationException($"'{file.Name}' is not a loadable structured document.");
            }

            Fill(document, items, columns, notes);
            return true;
        });

    static void Fill(IStructuredDocument document, IReadOnlyList<DocItem> items, IReadOnlyList<TableStrDocBuilder.ColumnSpec>? columns, List<string> notes)
    {
        // The item type named "Default", else the first configured one, as for the report documents.
        var type = document.Configuration.ItemTypes.FirstOrDefault(t => t.Name == "Default") ?? document.Configuration.ItemTypes.First();
        if (columns != null)
        {
            // A Selection column without choices takes the distinct cell values of the items.
            var specs = columns.Select(c => TableStrDocBuilder.ToSchemaSpec(c, items.Select(i => CellOf(i, c) ?? string.Empty))).ToList();
            StructuredDocumentSchemaBuilder.AddAttributes(document, type, specs);
        }

        // Start from an empty document: a new one holds a seed item, an edited one is rewritten whole.
        foreach (var leftover in document.Items.ToList())
        {
            document.RemoveItem(leftover);
        }

        var number = 0;
        foreach (var docItem in items)
        {
            number++;
            var item = document.CreateItem(type);
            document.AddItem(item);
            item.Level = docItem.Level;

            var context = $"item {number}";
            WriteFixed(item, "Type", docItem.Type, context, notes);
            WriteFixed(item, "ReqID", docItem.ReqId, context, notes);
            WriteFixed(item, "Contents", docItem.ContentsMarkdown, context, notes);
            WriteFixed(item, "FuSa", docItem.Fusa ? "true" : "false", context, notes);
            WriteFixed(item, "Cyber", docItem.Cyber ? "true" : "false", context, notes);

            foreach (var column in columns ?? [])
            {
                var cell = CellOf(docItem, column);
                if (cell != null)
                {
                    TypedCellWriter.Write(item, column.Name.Trim(), cell, $"{context} '{column.Name}'", notes);
                }
            }
        }

        document.Save();
    }

    static string? CellOf(DocItem item, TableStrDocBuilder.ColumnSpec column)
        => item.Cells != null && item.Cells.TryGetValue(column.Name.Trim(), out var cell) ? cell : null;

    static void WriteFixed(IStructuredDocumentItem item, string attributeName, string? value, string context, List<string> notes)
    {
        // A null value keeps the item-type default (an automatic ReqID, for one), and a document
        // whose type lacks the attribute is skipped silently; only the extra columns report a
        // missing attribute.
        if (value != null && item.AttributeValues.Any(a => a.Name == attributeName))
        {
            TypedCellWriter.Write(item, attributeName, value, $"{context} '{attributeName}'", notes);
        }
    }

    /// <summary>
    ///   One item of the document: Type names a choice of the "Type" attribute
    ///   (Title, Info, Functional Requirement, …), ContentsMarkdown becomes the
    ///   rich-text Contents, Cells are keyed by extra-column name and Level is
    ///   the heading depth.
    /// </summary>
    public sealed record DocItem(
        string? Type,
        string? ReqId,
        string? ContentsMarkdown,
        bool Fusa,
        bool Cyber,
        IReadOnlyDictionary<string, string>? Cells,
        int Level);
}
