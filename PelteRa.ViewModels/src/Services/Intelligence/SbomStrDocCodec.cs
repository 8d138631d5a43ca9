using System.Collections.Generic;
using System.IO;
using System.Linq;
using ModelsDoc = PelteRa.Models.Components.StructuredDocuments;
using ModelsAttrs = PelteRa.Models.Common.Attributes;
using ModelsProj = PelteRa.Models.Projects;
using DataType = PelteRa.Models.Common.Attributes.Datatypes.EAttributeDataType;
using Matching = PelteRa.Intelligence.Matching;

namespace PelteRa.ViewModels.Services.Intelligence;

/// <summary>
/// The PelteRa-native SBOM link (read-only): a CycloneDX SBOM imports into an ordinary StrDoc — one row per
/// component plus one envelope row holding the verbatim source — and exports back out equal to the bytes that went in.
/// The strDoc is the working surface; the source column is what makes the round trip a codec problem rather than a guess.
///
/// Pure plumbing: the row schema is declared (<see cref="Schema"/>), not minted by the client.
/// </summary>
public static class SbomStrDocCodec
{
    /// <summary>
    /// Display name of the single item type every row uses; the schema is attached to the document
    /// under this name on import.
    /// </summary>
    private const string ItemTypeName = "SBOM Row";
    private const string ColRow = "Row";
    private const string RowEnvelope = "Envelope";
    private const string RowComponent = "Component";
    private const string ColSource = "Source (JSON)";

    /// <summary>Whether the body is a CycloneDX SBOM.</summary>
    public static bool CanImport(byte[] body) => Matching.CycloneDxCodec.IsCycloneDx(body);

    /// <summary>
    /// Recognises an SBOM file by NAME alone (no IO beyond the small JSON sniff): the conventional `.cdx.*` /
    /// `.bom.*` / `bom.json|xml` / `sbom*` markers, with a CycloneDX sniff only for small `.json`/`.xml` files
    /// that didn't match a name. Kept name-first so it's instant and safe to call from the tree for every file.
    /// </summary>
    public static bool IsSbomFile(string? path)
    {
        // A null path gives a null file name, which throws here rather than answering false;
        // callers pass real paths.
        var name = Path.GetFileName(path).ToLowerInvariant();
        // Only JSON and XML extensions qualify at all, so nothing else is ever read from disk.
        if (!name.EndsWith(".json") && !name.EndsWith(".xml")) return false;
        if (name.EndsWith(".cdx.json") || name.EndsWith(".cdx.xml") || name.EndsWith(".bom.json") ||
            name.EndsWith(".bom.xml") || name == "bom.json" || name == "bom.xml" || name.StartsWith("sbom"))
            return true;
        // No name marker matched: fall back to sniffing the content, which needs the file read
        // into memory.
        try
        {
            var info = new FileInfo(path);
            // The 8 MiB cap (8 * 1024 * 1024 bytes) keeps a large unrelated JSON file from being
            // read whole just to be rejected.
            return info.Exists && info.Length <= 8 * 1024 * 1024L && CanImport(File.ReadAllBytes(path));
        }
        catch (IOException) { return false; } // probably mid-save: no answer yet; the next refresh decides
        catch (System.UnauthorizedAccessException) { return false; }
    }

    /// <summary>Recognises an existing SBOM strDoc by its shape — the envelope row that makes it round-trip — so a plain strDoc never gains a stray export command, and an SBOM that was overwritten with something else loses it.</summary>
    public static bool IsSbomDocument(ModelsDoc.IStructuredDocument document) =>
        document.Items.Any(i => Find(i, ColRow) is ModelsAttrs.Values.ISelectionAttributeValue && Find(i, ColSource) is ModelsAttrs.Values.IPlainTextAttributeValue) &&
        document.Items.Any(i => string.Equals(GetSelection(i, ColRow), RowEnvelope, System.StringComparison.Ordinal));

    /// <summary>The import result, broken out so the strDoc shape is unit-testable without a UI thread.</summary>
    public static Matching.CycloneDxSplit Parse(byte[] body) => Matching.CycloneDxCodec.Split(body);

    /// <summary>
    /// Creates a new StrDoc file in <paramref name="folder"/> carrying the SBOM. Name collisions get a `_2`, `_3`… suffix
    /// rather than an error — importing the same SBOM twice is the obvious way a user gets here.
    /// Runs on the UI thread.
    /// </summary>
    public static ModelsProj.IFile ImportToStrDoc(byte[] body, ModelsProj.IProjectItemContainer folder, string fileName) => ImportToStrDoc(Parse(body), folder, fileName);

    /// <summary>As above, from an already-parsed split — the importing view can parse a body it is also diffing.</summary>
    public static ModelsProj.IFile ImportToStrDoc(Matching.CycloneDxSplit split, ModelsProj.IProjectItemContainer folder, string fileName) =>
        OnUiThread(() =>
        {
            // Uniqueness is checked against the folder's current item names, with or without the
            // ".strdoc" extension.
            var name = MakeUnique(folder, fileName);
            var file = folder.CreateFile(name, ModelsProj.IFile.EFileType.StructuredDocument);
            ModelsDoc.IStructuredDocument doc = (ModelsDoc.IStructuredDocument)file.Document;
            // The file can carry template defaults; the row model is the SBOM, so start clean.
            foreach (var stale in doc.Items.ToList()) doc.RemoveItem(stale);
            // The item type is declared on the document after the clear, so every row below shares
            // this one schema.
            var type = ModelsDoc.StructuredDocumentSchemaBuilder.AddItemType(doc, ItemTypeName, Schema);

            // The envelope first, so a reader scanning the document meets the thing the rows refer to before them.
            var envelope = AddItem(doc, type);
            SetSelection(envelope, ColRow, RowEnvelope);
            SetText(envelope, "Name", "(CycloneDX envelope)");
            SetText(envelope, ColSource, split.Envelope);

            // Component rows follow the split's order, and export reads rows back in document
            // order, so that order is the order in the output.
            foreach (var c in split.Components)
            {
                var item = AddItem(doc, type);
                SetSelection(item, ColRow, RowComponent);
                SetText(item, "Type", c.Type);
                SetText(item, "Name", c.Name);
                SetText(item, "Version", c.Version);
                SetText(item, "Group", c.Group);
                SetText(item, "PURL", c.Purl);
                SetText(item, "CPE", c.Cpe);
                SetText(item, "Scope", c.Scope);
                SetText(item, "License", c.License);
                SetText(item, "Hashes", c.Hashes);
                SetText(item, "BOM Ref", c.BomRef);
                SetText(item, "Description", c.Description);
                // The verbatim element bytes go in the source column; the visible fields above are
                // copies for reading and editing.
                SetText(item, ColSource, c.Json);
            }
            // Synchronously, so what is on disk is the imported document.
            doc.Save();
            return file;
        });

    /// <summary>The exported bytes are reassembled from the envelope and the component rows in document order — which is what makes the import/export round trip exact (components keep the order the split found them in).</summary>
    public static byte[] ExportFromStrDoc(ModelsDoc.IStructuredDocument document) =>
        OnUiThread(() =>
        {
            string? envelope = null;
            var components = new List<Matching.CycloneDxEntry>();
            foreach (var item in document.Items)
            {
                // A row with no selection or an unknown kind is neither envelope nor component and
                // is skipped on export.
                var kind = GetSelection(item, ColRow) ?? string.Empty;
                var json = GetText(item, ColSource) ?? string.Empty;
                // If several rows claim to be the envelope, the last one in document order wins.
                if (string.Equals(kind, RowEnvelope, System.StringComparison.Ordinal)) envelope = json;
                else if (string.Equals(kind, RowComponent, System.StringComparison.Ordinal))
                    // Built from the visible fields as well as the verbatim column: an edit to License/PURL etc.
                    // must be able to win over the original per-element bytes.
                    components.Add(new Matching.CycloneDxEntry(json, GetText(item, "Type"), GetText(item, "BOM Ref"),
                        GetText(item, "Name"), GetText(item, "Version"), GetText(item, "Group"), GetText(item, "PURL"),
                        GetText(item, "CPE"), GetText(item, "Description"), GetText(item, "Scope"), null, null));
            }
            // The envelope row is required — a strDoc without its envelope cannot be an SBOM, and that is what the
            // error is about (the component rows may legitimately be absent).
            if (envelope is null) throw new System.InvalidOperationException("This document is not a PelteRa SBOM (no envelope row); cannot export as CycloneDX.");
            // The License and Hashes columns are not passed on (the two nulls above), so edits to
            // those fields do not reach the export from here.
            return Matching.CycloneDxCodec.ReassembleBytes(envelope, components);
        });

    private static ModelsDoc.Items.IStructuredDocumentItem AddItem(ModelsDoc.IStructuredDocument doc, ModelsDoc.Items.IStructuredDocumentItemType type)
    {
        var item = doc.CreateItem(type);
        doc.AddItem(item);
        return item;
    }

    private static void SetText(ModelsDoc.Items.IStructuredDocumentItem item, string attr, string? value)
    {
        // Unknown attribute names are ignored silently; a null value is stored as empty text.
        if (Find(item, attr) is ModelsAttrs.Values.IPlainTextAttributeValue text)
            text.Value = value ?? string.Empty;
    }

    private static void SetSelection(ModelsDoc.Items.IStructuredDocumentItem item, string attr, string choiceName)
    {
        if (Find(item, attr) is not ModelsAttrs.Values.ISelectionAttributeValue selection) return;
        // Choice names match case-insensitively here, while IsSbomDocument and export compare
        // kinds ordinally.
        var choice = selection.Definition.DatatypeConfig.AvailableChoices.FirstOrDefault(c => string.Equals(c.Name, choiceName, System.StringComparison.OrdinalIgnoreCase));
        if (choice is not null) selection.Value = selection.Definition.CreateValue(choice);
    }

    private static string? GetText(ModelsDoc.Items.IStructuredDocumentItem item, string attr) =>
        (Find(item, attr) as ModelsAttrs.Values.IPlainTextAttributeValue)?.Value is { Length: > 0 } s ? s : null;

    private static string? GetSelection(ModelsDoc.Items.IStructuredDocumentItem item, string attr) =>
        (Find(item, attr) as ModelsAttrs.Values.ISelectionAttributeValue)?.Value.SelectedChoices.FirstOrDefault()?.Name;

    private static ModelsAttrs.Values.IAttributeValue? Find(ModelsDoc.Items.IStructuredDocumentItem item, string attr) =>
        item.AttributeValues.FirstOrDefault(a => a.Name == attr);

    private static string MakeUnique(ModelsProj.IProjectItemContainer folder, string baseName)
    {
        var taken = new HashSet<string>(folder.Items.Select(i => i.Name), System.StringComparer.OrdinalIgnoreCase);
        // Both the bare name and the ".strdoc" form are checked, because the folder may list
        // either.
        if (!taken.Contains(baseName) && !taken.Contains(baseName + ".strdoc")) return baseName;
        // Suffixes _2 to _999 are tried in order; e.g. "bom" with "bom" and "bom_2" taken gives
        // "bom_3".
        for (var n = 2; n < 1000; n++) if (!taken.Contains($"{baseName}_{n}") && !taken.Contains($"{baseName}_{n}.strdoc")) return $"{baseName}_{n}";
        // After 998 collisions a GUID suffix is used, so the import never fails for lack of a
        // name.
        return $"{baseName}_{System.Guid.NewGuid():N}";
    }

    /// <summary>Runs the action on the UI thread when an application is running; in tests there is no application and the direct call is exact.</summary>
    private static T OnUiThread<T>(System.Func<T> action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Without a dispatcher, or when already on its thread, the action runs inline; otherwise
        // it blocks until the UI thread has run it.
        return dispatcher is null || dispatcher.CheckAccess() ? action() : dispatcher.Invoke(action);
    }

    /// <summary>The row schema: the row kind, the visible component fields, and the verbatim source.</summary>
    private static readonly IReadOnlyList<ModelsDoc.StructuredDocumentSchemaBuilder.AttributeSpec> Schema = new ModelsDoc.StructuredDocumentSchemaBuilder.AttributeSpec[]
    {
        new(ColRow, DataType.Selection, new[] { RowEnvelope, RowComponent }, null, false, null, false, false),
        new("Type", DataType.PlainText, null, 60, false, null, false, false),
        new("Name", DataType.PlainText, null, 400, false, null, false, false),
        new("Version", DataType.PlainText, null, 200, false, null, false, false),
        new("Group", DataType.PlainText, null, 200, false, null, false, false),
        new("PURL", DataType.PlainText, null, 600, false, null, false, false),
        new("CPE", DataType.PlainText, null, 400, false, null, false, false),
        new("Scope", DataType.PlainText, null, 40, false, null, false, false),
        new("License", DataType.PlainText, null, 400, false, null, false, false),
        new("Hashes", DataType.PlainText, null, 2000, false, null, false, false),
        new("BOM Ref", DataType.PlainText, null, 200, false, null, false, false),
        new("Description", DataType.PlainText, null, 20000, false, null, false, false),
        new(ColSource, DataType.PlainText, null, 4000000, true, null, false, false),
    };
}
