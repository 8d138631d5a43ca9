/*
 * Converts a parsed ReqIF document into structured documents inside a project folder. Import first
 * indexes datatypes, spec types and spec objects by identifier. For each specification it may
 * recreate subfolders, then creates a uniquely named file, clears its default items, builds one
 * item type per spec type in use and a single tabular view, and walks the hierarchy to create
 * items with levels and values. Every created item is recorded under its spec object identifier in
 * a map shared by all specifications. Relations are wired only after all documents exist, so links
 * can cross documents, and each document is saved once more afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Values;
using PelteRa.Models.Common.Documents;
using PelteRa.Models.Common.Identification;
using PelteRa.Models.Common.Relationships;
using PelteRa.Models.Common.RichText;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Components.StructuredDocuments.Items;
using PelteRa.Models.Components.StructuredDocuments.Views;
using PelteRa.Models.Projects;

namespace PelteRa.Interop.ReqIF;

/// <summary>
/// Maps a parsed ReqIF document onto the PelteRa model: each ReqIF specification becomes
/// one structured document in the given folder. Spec types become item types, their attributes
/// become attribute definitions, hierarchy depth becomes the item level and spec object
/// relations become item links.
/// </summary>
public static class ReqIfImporter
{
    /// <summary>
    /// Name of the text attribute that stores the original ReqIF <c>identifier</c> of a spec
    /// object. It lets the importer resolve spec relations onto item links as well as
    /// round-trip through the exporter.
    /// </summary>
    public const string REQIF_ID_COLUMN = "ReqIF.ID";

    /// <summary>
    /// Writes all ReqIF specifications as structured documents into the folder.
    /// </summary>
    public static ReqIfImportResult Import(ReqIfDocument reqif, IProjectItemContainer folder) =>
        Import(reqif, folder, options: null);

    /// <summary>
    /// Writes all ReqIF specifications as structured documents into the folder, applying the
    /// user's import decisions (attribute renames, selectable columns).
    /// </summary>
    public static ReqIfImportResult Import(ReqIfDocument reqif, IProjectItemContainer folder,
        ReqIfImportOptions? options)
    {
        var result = new ReqIfImportResult();
        // ToDictionary throws when two entries share an identifier, so duplicate identifiers in
        // any of these three lists abort the whole import before any file is created.
        var datatypes = reqif.Datatypes.ToDictionary(d => d.Identifier);
        var specTypes = reqif.SpecTypes.ToDictionary(t => t.Identifier);
        var objects = reqif.SpecObjects.ToDictionary(o => o.Identifier);
        // Spans all specifications, so a relation can link an item in one document to an item in
        // another.
        var itemsByObjectId = new Dictionary<string, (IStructuredDocument Document, IStructuredDocumentItem Item)>();

        // Restore subfolders per specification from the PelteRa extension; without them
        // everything lands in the target folder (plain ReqIF exports do not know folders).
        var documentFolders = ReadFolderExtension(reqif);
        // Starts at the number of all spec objects and drops by the item count of each
        // specification; whatever is left above zero is reported at the end as unreferenced.
        int totalObjects = reqif.SpecObjects.Count;
        // Set once any specification gets a folder path from the extension, so the summary note is
        // added only once.
        bool structureRestored = false;

        foreach (var specification in reqif.Specifications)
        {
            // Falls back to the identifier when the specification has no long name; invalid file
            // name characters become '_'.
            string name = SanitizeFileName(specification.LongName ?? specification.Identifier);

            IProjectItemContainer target = folder;
            if (documentFolders.TryGetValue(specification.Identifier, out string? folderPath))
            {
                // Empty segments are dropped, so "A//B/" walks A then B. Each segment reuses an
                // existing subfolder whose name matches case-insensitively, or creates one, and
                // target moves one level down per segment.
                foreach (string part in folderPath.Split('/', StringSplitOptions.RemoveEmptyEntries))
                {
                    string partName = SanitizeFileName(part);
                    target = target.Items.OfType<IFolder>()
                               .FirstOrDefault(f => string.Equals(f.Name, partName, StringComparison.OrdinalIgnoreCase))
                           ?? (IProjectItemContainer)target.CreateFolder(partName);
                }
                structureRestored = true;
            }

            // UniqueName keeps the new file from clashing with an item that already exists in the
            // chosen folder.
            IFile file = target.CreateFile(UniqueName(target, name), IFile.EFileType.StructuredDocument);
            // The cast relies on the file having been created with the StructuredDocument file
            // type.
            var document = (IStructuredDocument)file.Document;
            result.Documents.Add(document);

            // A newly created document carries default items — remove them first.
            foreach (var existing in document.Items.ToList())
            {
                // Iterates over a ToList copy because RemoveItem changes the collection being
                // enumerated.
                document.RemoveItem(existing);
            }

            // Union schema: one item type per spec object type used in this specification.
            var typeRefs = new List<string>();
            // Fills typeRefs with each spec type used in this specification's hierarchy once, in
            // depth-first order of first appearance.
            CollectTypes(specification.Children, objects, typeRefs);

            // modelTypes maps a ReqIF type identifier to the item type created for it; typeNames
            // keeps item type names unique within this document, ignoring case.
            var modelTypes = new Dictionary<string, IStructuredDocumentItemType>();
            var typeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Union of column names over all item types of the document, in first-seen order, used
            // for the single view.
            var columnOrder = new List<string>();

            foreach (string typeRef in typeRefs)
            {
                // Because no item type is registered for an undefined type, ImportChildren later
                // finds no model type for its objects and skips them.
                if (!specTypes.TryGetValue(typeRef, out var specType))
                {
                    result.Notes.Add($"{name}: spec object type '{typeRef}' is undefined — its objects are skipped.");
                    continue;
                }

                // Collects the attribute specs for one item type; the ReqIF ID column is appended
                // after the mapped attributes.
                var attributes = new List<StructuredDocumentSchemaBuilder.AttributeSpec>();
                foreach (var attribute in specType.Attributes)
                {
                    // A user rename and the de-duplication are applied here, and FillValues
                    // resolves the same name through the same DeduplicatedColumnNameOf.
                    string attributeName = DeduplicatedColumnNameOf(specType, attribute, options);

                    // An enumeration that some object of this type leaves without a value allows an
                    // empty selection, so that object stays empty rather than taking the first choice.
                    attributes.Add(ToAttributeSpec(attribute, attributeName, datatypes, name, result.Notes) with
                    {
                        AllowEmpty = attribute.Kind == ReqIfDatatypeKind.Enumeration && objects.Values.Any(o => o.TypeRef == typeRef
                            && !o.Values.Any(v => v.DefinitionRef == attribute.Identifier && v.EnumValueRefs.Count > 0))
                    });
                    // Two spec types that share an attribute name share one view column, since the
                    // name is added only once.
                    if (!columnOrder.Contains(attributeName)) columnOrder.Add(attributeName);
                }

                // Store the ReqIF identifier so spec relations can be resolved and the
                // document can round-trip through the exporter.
                attributes.Add(new StructuredDocumentSchemaBuilder.AttributeSpec(
                    REQIF_ID_COLUMN, EAttributeDataType.PlainText, null, 200, true));

                // typeRefs already holds each type once, so this guard only protects against a
                // repeated entry.
                if (!modelTypes.ContainsKey(typeRef))
                {
                    // Names clash ignoring case; a second type called "Req" becomes "Req (2)" and
                    // a third "Req (2) (2)", as the suffix is appended again on each clash.
                    string typeName = specType.LongName ?? specType.Identifier;
                    while (!typeNames.Add(typeName)) typeName += " (2)";
                    // The returned item type is what document.CreateItem uses for every object of
                    // this spec type.
                    modelTypes[typeRef] = StructuredDocumentSchemaBuilder.AddItemType(document, typeName, attributes);
                }
            }

            // columnOrder never contains the ReqIF ID column, so that column exists on the item
            // types but is not shown in the rebuilt view.
            RebuildUnionView(document, columnOrder);

            int imported = 0;

            // Recursive local function that shares document, objects, modelTypes, result and the
            // imported counter with the loop body; depth is the hierarchy level starting at 1.
            void ImportChildren(IReadOnlyList<ReqIfSpecHierarchy> children, int depth)
            {
                foreach (var hierarchy in children)
                {
                    // For a missing object no item is created, but its children are still imported
                    // one level deeper, so the rest of the tree is kept.
                    if (!objects.TryGetValue(hierarchy.ObjectRef, out var specObject))
                    {
                        if (!objects.ContainsKey(hierarchy.ObjectRef))
                            result.Notes.Add($"{name}: hierarchy references missing object '{hierarchy.ObjectRef}' — skipped.");
                        ImportChildren(hierarchy.Children, depth + 1);
                        continue;
                    }

                    // Objects whose spec type was undefined produce no item; their children are
                    // still walked.
                    if (!modelTypes.TryGetValue(specObject.TypeRef, out var modelType))
                    {
                        ImportChildren(hierarchy.Children, depth + 1);
                        continue;
                    }

                    var item = document.CreateItem(modelType);
                    document.AddItem(item);
                    // Level is capped at 9; an object found at depth 12 gets level 9, while a
                    // top-level object gets level 1.
                    item.Level = Math.Min(depth, 9);
                    // Values are filled before the ID is set; both resolve attributes on the item
                    // by name.
                    FillValues(item, specObject, specTypes, datatypes, name, result.Notes, options,
                        reqif.EmbeddedFiles);
                    SetPlainText(item, REQIF_ID_COLUMN, specObject.Identifier);

                    // An object referenced more than once yields one item per reference, but only
                    // the first is registered as the endpoint for relations.
                    if (!itemsByObjectId.ContainsKey(specObject.Identifier))
                    {
                        itemsByObjectId[specObject.Identifier] = (document, item);
                    }
                    else
                    {
                        result.Notes.Add($"{name}: object '{specObject.Identifier}' appears more than once — relations attach to its first occurrence.");
                    }

                    // Counts every created item, repeated references included, for the summary
                    // note and the unreferenced-object count.
                    imported++;
                    ImportChildren(hierarchy.Children, depth + 1);
                }
            }

            // Top-level hierarchy entries start at depth 1.
            ImportChildren(specification.Children, 1);
            totalObjects -= imported;

            // Column widths are fitted after all items exist; the first save stores the content
            // before relations are added.
            TabularColumnFitter.FitToContent(document);
            document.Save();
            // Reports the file name actually chosen, which may carry a "_n" suffix from
            // UniqueName.
            result.Notes.Add($"Imported specification '{specification.LongName ?? specification.Identifier}' as {file.Name}: {imported} items, {modelTypes.Count} item type(s).");
        }

        if (structureRestored)
            result.Notes.Add("Restored the original project folder structure (PelteRa export).");

        // The count is left over from subtracting imported items from all objects, not from
        // checking each object by identifier.
        if (totalObjects > 0)
            result.Notes.Add($"{totalObjects} spec object(s) are not referenced by any specification and were not imported.");

        // Runs after every specification is imported, so itemsByObjectId is complete and links can
        // point into any imported document.
        WireRelations(reqif, itemsByObjectId, specTypes, result);

        // Save the documents that received outgoing links.
        foreach (var document in result.Documents)
        {
            // Saves every imported document again, whether or not it received links.
            document.Save();
        }

        return result;
    }

    /// <summary>
    /// Walks the hierarchy depth-first and appends each object's type reference the first time it
    /// appears; entries whose object is not found add nothing, but their children are still
    /// visited.
    /// </summary>
    private static void CollectTypes(IReadOnlyList<ReqIfSpecHierarchy> children,
        IReadOnlyDictionary<string, ReqIfSpecObject> objects, List<string> target)
    {
        foreach (var hierarchy in children)
        {
            if (objects.TryGetValue(hierarchy.ObjectRef, out var specObject) && !target.Contains(specObject.TypeRef))
            {
                target.Add(specObject.TypeRef);
            }
            CollectTypes(hierarchy.Children, objects, target);
        }
    }

    /// <summary>
    /// Maps one ReqIF attribute definition onto a structured document attribute spec.
    /// </summary>
    private static StructuredDocumentSchemaBuilder.AttributeSpec ToAttributeSpec(
        ReqIfAttributeDefinition definition, string columnName,
        IReadOnlyDictionary<string, ReqIfDatatype> datatypes, string docName, List<string> notes)
    {
        // Picks the attribute data type from the definition's kind; every kind not listed,
        // including String, becomes plain text.
        switch (definition.Kind)
        {
            case ReqIfDatatypeKind.Boolean:
                return new StructuredDocumentSchemaBuilder.AttributeSpec(columnName, EAttributeDataType.Boolean);
            case ReqIfDatatypeKind.Integer:
                return new StructuredDocumentSchemaBuilder.AttributeSpec(columnName, EAttributeDataType.Integer);
            case ReqIfDatatypeKind.Real:
                return new StructuredDocumentSchemaBuilder.AttributeSpec(columnName, EAttributeDataType.Real);
            case ReqIfDatatypeKind.Xhtml:
                return new StructuredDocumentSchemaBuilder.AttributeSpec(columnName, EAttributeDataType.RichText);
            case ReqIfDatatypeKind.Date:
                return new StructuredDocumentSchemaBuilder.AttributeSpec(columnName, EAttributeDataType.DateTime);
            case ReqIfDatatypeKind.Enumeration:
                // Choice names come from the enumeration datatype's values, each using its long
                // name or else its identifier; an unknown datatype gives no choices.
                IReadOnlyList<string> choices = datatypes.TryGetValue(definition.DatatypeRef, out var enumType)
                    ? enumType.EnumValues.Select(v => v.LongName ?? v.Identifier).ToList()
                    : Array.Empty<string>();
                // A selection attribute gets one placeholder choice when the enumeration yields
                // none, so it never has an empty list of choices.
                if (choices.Count == 0)
                {
                    choices = new[] { "—" };
                }
                return new StructuredDocumentSchemaBuilder.AttributeSpec(
                    columnName, EAttributeDataType.Selection, Choices: choices, MultiSelect: definition.IsMultiValued);
            default: // String and unspecified
                // The maximum length comes from the referenced datatype and is null when that
                // datatype is not found.
                int? maximumLength = datatypes.TryGetValue(definition.DatatypeRef, out var stringType)
                    ? stringType.MaxLength : null;
                return new StructuredDocumentSchemaBuilder.AttributeSpec(
                    columnName, EAttributeDataType.PlainText, MaxLength: maximumLength);
        }
    }

    /// <summary>
    /// Rebuilds the single union column view with all deduplicated attributes.
    /// </summary>
    private static void RebuildUnionView(IStructuredDocument document, IReadOnlyList<string> columnOrder)
    {
        // Removes every existing view, iterating over a copy because removal changes the
        // collection.
        var configuration = document.Configuration;
        foreach (var view in configuration.TabularViewConfigurations.ToList())
        {
            configuration.RemoveTabularViewConfiguration(view);
        }

        // The new view lists the union columns in columnOrder order, each 180 wide, and is marked
        // as the default before it is added to the configuration.
        var defaultView = configuration.CreateTabularViewConfiguration("Default", null);
        foreach (string columnName in columnOrder)
        {
            defaultView.AddAttributeConfiguration(defaultView.CreateAttributeConfiguration(columnName, columnWidth: 180));
        }
        defaultView.IsDefault = true;
        configuration.AddTabularViewConfiguration(defaultView);
    }

    /// <summary>
    /// Transfers the ReqIF values of a spec object into a structured document item by
    /// matching attribute definitions and the created attributes by name.
    /// </summary>
    private static void FillValues(IStructuredDocumentItem item, ReqIfSpecObject specObject,
        IReadOnlyDictionary<string, ReqIfSpecType> specTypes, IReadOnlyDictionary<string, ReqIfDatatype> datatypes,
        string docName, List<string> notes, ReqIfImportOptions? options,
        IReadOnlyDictionary<string, byte[]> embeddedFiles)
    {
        // specType stays null for an unknown type reference; then no definition is found and every
        // value of the object is noted and skipped.
        specTypes.TryGetValue(specObject.TypeRef, out var specType);

        foreach (var value in specObject.Values)
        {
            // Definitions are matched by identifier within the object's own spec type.
            var definition = specType?.Attributes.FirstOrDefault(a => a.Identifier == value.DefinitionRef);
            if (definition == null)
            {
                notes.Add($"{docName}: object '{specObject.Identifier}' has a value for undefined attribute '{value.DefinitionRef}' — skipped.");
                continue;
            }

            // Uses the same rename and de-duplication as schema building, so the name found here
            // is the column created for this definition.
            string attributeName = DeduplicatedColumnNameOf(specType!, definition, options);

            // The switch uses the value's kind, not the column's; when the kinds differ, Find
            // returns null for the expected interface and the value is dropped.
            switch (value.Kind)
            {
                case ReqIfDatatypeKind.Boolean:
                    // bool.TryParse accepts "true" or "false" in any letter case; any other text
                    // leaves the default value.
                    if (Find<IBooleanAttributeValue>(item, attributeName) is { } booleanValue && bool.TryParse(value.TheValue, out bool booleanParsed))
                        booleanValue.Value = booleanParsed;
                    break;

                case ReqIfDatatypeKind.Integer:
                    // Integers and reals are parsed with the invariant culture, so "1.5" is read
                    // with '.' as decimal separator whatever the machine's locale.
                    if (Find<IIntegerAttributeValue>(item, attributeName) is { } integerValue && int.TryParse(value.TheValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out int integerParsed))
                        integerValue.Value = integerParsed;
                    break;

                case ReqIfDatatypeKind.Real:
                    if (Find<IRealAttributeValue>(item, attributeName) is { } realValue && double.TryParse(value.TheValue, NumberStyles.Float, CultureInfo.InvariantCulture, out double realParsed))
                        realValue.Value = realParsed;
                    break;

                case ReqIfDatatypeKind.Date:
                    DateTime dateParsed = default;
                    // When there is no date attribute or parsing fails, the raw text goes to a
                    // plain text attribute of the same name if one exists; otherwise nothing is
                    // written.
                    if (Find<IDateTimeAttributeValue>(item, attributeName) is { } dateValue && DateTimeAttributeFormat.TryParse(value.TheValue, out dateParsed))
                        dateValue.Value = dateParsed;
                    else
                        SetPlainText(item, attributeName, value.TheValue ?? string.Empty);
                    break;

                case ReqIfDatatypeKind.String:
                    SetPlainText(item, attributeName, value.TheValue ?? string.Empty);
                    break;

                case ReqIfDatatypeKind.Xhtml:
                    if (Find<IRichTextAttributeValue>(item, attributeName) is { } richTextValue)
                    {
                        // Embedded files are passed along so the converter can resolve referenced
                        // content; flattened reports that unsupported XHTML was reduced to text.
                        richTextValue.Value = XhtmlRichText.ToSection(
                            value.Xhtml, embeddedFiles, out bool flattened);
                        if (flattened)
                            notes.Add($"{docName}: XHTML of '{attributeName}' in object '{specObject.Identifier}' used constructs beyond the supported subset — flattened to text.");
                    }
                    break;

                case ReqIfDatatypeKind.Enumeration:
                    // An enumeration value with no referenced choices leaves the selection at its
                    // default.
                    if (Find<ISelectionAttributeValue>(item, attributeName) is { } selection && value.EnumValueRefs.Count > 0)
                    {
                        var enumType = datatypes.TryGetValue(definition.DatatypeRef, out var dt) ? dt : null;
                        // Each referenced enum value is turned into its long name, or kept as the
                        // raw reference if not found, then matched case-insensitively against the
                        // attribute's choices; unmatched names are dropped.
                        var choices = value.EnumValueRefs
                            .Select(r => enumType?.EnumValues.FirstOrDefault(v => v.Identifier == r)?.LongName ?? r)
                            .Select(n => selection.Definition.DatatypeConfig.AvailableChoices
                                .FirstOrDefault(c => string.Equals(c.Name, n, StringComparison.OrdinalIgnoreCase)))
                            .Where(c => c != null)
                            .Cast<ISelectionChoice>()
                            .ToList();

                        if (choices.Count > 0)
                        {
                            // A multi-selection takes all matched choices; a single selection
                            // keeps only the first. For example, refs resolving to "High" and
                            // "Low" on a single choice keep "High" and add a note.
                            if (selection.Definition.IsMultiSelection)
                            {
                                selection.Value = selection.Definition.CreateValue(choices);
                            }
                            else
                            {
                                if (choices.Count > 1)
                                    notes.Add($"{docName}: object '{specObject.Identifier}' carries {choices.Count} values for single-choice '{attributeName}' — first kept.");
                                selection.Value = selection.Definition.CreateValue(choices[0]);
                            }
                        }
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Column name of an attribute definition within its spec type: the user-chosen label, with
    /// " (2)" appended while an earlier attribute of the type already has that name.
    /// </summary>
    private static string DeduplicatedColumnNameOf(ReqIfSpecType specType, ReqIfAttributeDefinition definition,
        ReqIfImportOptions? options)
    {
        // Builds names in attribute order, ignoring case, so an earlier "Status" turns a later
        // "status" into "status (2)"; the walk stops at the requested definition, found by
        // reference.
        var localNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string attributeName = ColumnNameOf(definition, options);
        foreach (var attribute in specType.Attributes)
        {
            string candidate = ColumnNameOf(attribute, options);
            while (!localNames.Add(candidate)) candidate += " (2)";
            if (ReferenceEquals(attribute, definition)) return candidate;
        }
        // Reached only when the definition is not among the type's attributes; the name is then
        // returned without de-duplication.
        return attributeName;
    }

    /// <summary>
    /// Column name of an attribute definition, with a user-chosen label applied if one exists.
    /// </summary>
    private static string ColumnNameOf(ReqIfAttributeDefinition definition, ReqIfImportOptions? options)
    {
        // Renames are matched case-insensitively against the long name, or the identifier when
        // there is no long name.
        string sourceName = definition.LongName ?? definition.Identifier;
        if (options?.AttributeRenames != null)
        {
            // The first matching rename with a non-blank label wins, and the label is trimmed;
            // blank labels fall through to later entries or to the source name.
            foreach (var (matched, label) in options.AttributeRenames)
            {
                if (string.Equals(matched, sourceName, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(label))
                    return label.Trim();
            }
        }
        return sourceName;
    }

    /// <summary>
    /// Finds an attribute value by name, also matching the de-duplicated name variant.
    /// </summary>
    private static T? Find<T>(IStructuredDocumentItem item, string name) where T : class, IAttributeValue =>
        item.AttributeValues.FirstOrDefault(av => av.Name == name || av.Name == name + " (2)") as T;

    /// <summary>
    /// Writes only when a plain text attribute with that name exists; otherwise the value is
    /// silently dropped.
    /// </summary>
    private static void SetPlainText(IStructuredDocumentItem item, string name, string value)
    {
        if (Find<IPlainTextAttributeValue>(item, name) is { } plainText)
        {
            plainText.Value = value;
        }
    }

    /// <summary>
    /// Turns spec object relations into item links of the corresponding document.
    /// Both objects must belong to documents imported from this ReqIF.
    /// </summary>
    private static void WireRelations(ReqIfDocument reqif,
        IReadOnlyDictionary<string, (IStructuredDocument Document, IStructuredDocumentItem Item)> itemsByObjectId,
        IReadOnlyDictionary<string, ReqIfSpecType> specTypes, ReqIfImportResult result)
    {
        // Map each spec relation onto its relation group (if any) to recover the
        // original relation type instead of flattening everything to "ReqIF relation".
        var groupBySpecRelationRef = new Dictionary<string, ReqIfRelationGroup>(StringComparer.Ordinal);
        // When a relation is listed in several groups, the last group processed wins.
        foreach (var group in reqif.RelationGroups)
        {
            foreach (string specRelationRef in group.SpecRelationRefs)
            {
                groupBySpecRelationRef[specRelationRef] = group;
            }
        }

        int wired = 0;
        int skipped = 0;
        var restoredGroups = new HashSet<ReqIfRelationGroup>();

        foreach (var relation in reqif.SpecRelations)
        {
            // Both ends must have been imported and registered; otherwise the relation only counts
            // as skipped.
            if (!itemsByObjectId.TryGetValue(relation.SourceRef, out var source) ||
                !itemsByObjectId.TryGetValue(relation.TargetRef, out var target))
            {
                skipped++;
                continue;
            }

            string? groupTypeName = null;
            if (groupBySpecRelationRef.TryGetValue(relation.Identifier, out var group))
            {
                // A group supplies the document relation type name from its spec type's long name;
                // the group is counted as restored even when that name is missing.
                groupTypeName = specTypes.TryGetValue(group.TypeRef, out var groupType) ? groupType.LongName : null;
                restoredGroups.Add(group);
            }

            // A blank or missing name falls back to the configuration's default documents relation
            // type.
            var docsRelationType = string.IsNullOrWhiteSpace(groupTypeName)
                ? source.Document.Configuration.GetDefaultDocumentsRelationType()
                : source.Document.Configuration.GetOrCreateDocumentsRelationType(groupTypeName);

            // Reuses an existing relation from the source document to the target document of the
            // same type, so many item links between two documents share one document relation.
            var docsRelation = source.Document.OutgoingDocumentsRelations.FirstOrDefault(
                dr => dr.TargetId.UniqueId == target.Document.UniqueId && dr.Type == docsRelationType);
            bool addDocsRelation = docsRelation == null;
            if (docsRelation == null)
            {
                // A new document relation is only created here; it is added to the source document
                // after the item relation has been created from it.
                docsRelation = source.Document.CreateDocumentsRelation(docsRelationType, target.Document.ReferenceId);
            }

            // Element relation inherits the spec relation type name.
            string? specTypeName = specTypes.TryGetValue(relation.TypeRef, out var type) ? type.LongName : null;
            // The item link type follows the spec relation's type long name, or the default
            // elements relation type when none is found.
            var elementsRelationType = string.IsNullOrWhiteSpace(specTypeName)
                ? source.Document.Configuration.GetDefaultElementsRelationType()
                : source.Document.Configuration.GetOrCreateElementsRelationType(specTypeName);

            // The target item is referenced by a LocalId built from it, together with the document
            // relation that leads to its document.
            var itemRelation = source.Item.CreateOutgoingRelation(elementsRelationType, docsRelation, LocalId.Build(target.Item));
            if (addDocsRelation)
            {
                source.Document.AddOutgoingDocumentsRelation(docsRelation);
            }
            source.Item.AddOutgoingRelation(itemRelation);
            wired++;
        }

        // Notes are added only for nonzero counts.
        if (wired > 0)
            result.Notes.Add($"Wired {wired} spec relation(s) as item links, keeping their relation type names.");
        if (restoredGroups.Count > 0)
            result.Notes.Add($"Restored {restoredGroups.Count} relation group(s) as typed document relations.");
        if (skipped > 0)
            result.Notes.Add($"{skipped} spec relation(s) reference objects outside the imported specifications — skipped.");
    }

    /// <summary>
    /// Reads the specification-to-folder mapping from our PelteRa tool extension.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ReadFolderExtension(ReqIfDocument reqif)
    {
        // Later DOCUMENT entries for the same specification identifier overwrite earlier ones;
        // identifiers are compared exactly.
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // Matches the extension element by local name only, so any XML namespace on it is ignored.
        var extension = reqif.ToolExtensionsRaw
            .Where(e => e.Name.LocalName == "PELTERA-DOCUMENT-FOLDERS");

        foreach (var folders in extension)
        {
            foreach (var document in folders.Elements().Where(e => e.Name.LocalName == "DOCUMENT"))
            {
                // The explicit string cast yields null for a missing attribute, so entries lacking
                // spec or folder are ignored along with blank ones.
                string? spec = (string?)document.Attribute("spec");
                string? folder = (string?)document.Attribute("folder");
                if (!string.IsNullOrWhiteSpace(spec) && !string.IsNullOrWhiteSpace(folder))
                {
                    result[spec] = folder;
                }
            }
        }

        return result;
    }

    private static string SanitizeFileName(string name)
    {
        // Invalid characters depend on the platform, so the same name may be sanitized differently
        // on different systems.
        foreach (char c in System.IO.Path.GetInvalidFileNameChars())
        {
            name = name.Replace(c, '_');
        }
        name = name.Trim();
        // A name that is empty after trimming becomes "Specification".
        return name.Length == 0 ? "Specification" : name;
    }

    private static string UniqueName(IProjectItemContainer folder, string baseName)
    {
        // Existing names are compared ignoring case; Taken also treats a name as used when an item
        // carries it with the ".strdoc" suffix.
        var existing = new HashSet<string>(folder.Items.Select(i => i.Name), StringComparer.OrdinalIgnoreCase);
        bool Taken(string n) => existing.Contains(n) || existing.Contains(n + ".strdoc");

        if (!Taken(baseName)) return baseName;
        // Tries "name_2" through "name_999" in order and returns the first free one.
        for (int i = 2; i < 1000; i++)
        {
            string candidate = $"{baseName}_{i}";
            if (!Taken(candidate)) return candidate;
        }
        // Fallback after 998 taken candidates: a GUID in "N" format, 32 hex digits without
        // hyphens, is appended.
        return baseName + "_" + Guid.NewGuid().ToString("N");
    }
}
