/*
 * Builds an in-memory ReqIF document from structured documents and returns it with human-readable
 * notes about anything changed or dropped. Export runs in four passes. The first two go document
 * by document, declaring datatypes, object types and attribute definitions, then the specification
 * objects and their hierarchy. The third and fourth run only after every item has an identifier,
 * so links between items and between documents can resolve across documents. Datatype caches and
 * the usedIds set are shared by all passes, so equal datatypes are declared once and identifiers
 * issued through MakeId never repeat. Data that has no standard slot goes into extension elements.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using PelteRa.Models.Common.Attributes.Computed;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.Models.Common.Attributes.Values;
using PelteRa.Models.Common.Documents;
using PelteRa.Models.Common.Grouping;
using PelteRa.Models.Common.Identification;
using PelteRa.Models.Common.Naming;
using PelteRa.Models.Common.RichText;
using PelteRa.Models.Common.Relationships;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Components.StructuredDocuments.Items;
using PelteRa.Models.Projects;

namespace PelteRa.Interop.ReqIF;

/// <summary>
/// Exports StrictDoc documents to ReqIF. Standard blocks only — every value in a standard
/// attribute of an exchange-standard specification type — so any conforming tool reads the file.
/// Extension data lives only in markered sub-trees under TOOL-EXTENSIONS, which we write and which
/// standard tools ignore; they must never flow into a standard element.
/// </summary>
public static class ReqIfExporter
{
    /// <summary>
    /// Builds the whole export in one call. Identifiers are assigned in document order, so the same
    /// input in the same order yields the same identifiers. Only LastChange and CreationTime differ
    /// between runs, because all of them take the single UTC timestamp read once below.
    /// </summary>
    public static ReqIfExportResult Export(
        IReadOnlyList<IStructuredDocument> documents,
        string title,
        bool useContainer = true)
    {
        // The result owns both the ReqIF document and the Notes list; every later step writes into
        // these two rather than returning partial results.
        ReqIfExportResult result = new ReqIfExportResult();
        ReqIfDocument reqif = result.ReqIf;

        // Read once so that every element's LastChange matches the header's CreationTime exactly.
        DateTime now = DateTime.UtcNow;
        reqif.Header = new ReqIfHeader
        {
            Identifier = "sfs-header",
            Title = title,
            CreationTime = now,
            ReqIfToolId = "PelteRa",
            SourceToolId = "PelteRa",
        };

        // One datatype per kind, such as a single unbounded Integer, shared by every attribute
        // definition of every document that needs no extra constraint.
        Dictionary<ReqIfDatatypeKind, ReqIfDatatype> simpleDatatypes = new Dictionary<ReqIfDatatypeKind, ReqIfDatatype>();

        // The one module type every exported specification shares. Conforming readers import a
        // specification only when they recognise its type — every exported document shares this one
        // exchange-standard type, so the importable block's contents are standard in their entirety.
        ReqIfSpecType moduleType = new ReqIfSpecType
        {
            Identifier = "sfs-spectype",
            Kind = ReqIfSpecTypeKind.SpecificationType,
            LongName = "Module",
            LastChange = now,
        };
        // Declared before any document is read, so every specification created later can reference
        // moduleType.Identifier.
        reqif.SpecTypes.Add(moduleType);

        // Filled during the item pass and read by the relation pass. An item missing from this map
        // counts as outside the export.
        Dictionary<IStructuredDocumentItem, string> itemIds = new Dictionary<IStructuredDocumentItem, string>();
        Dictionary<IStructuredDocument, string> specificationIds = new Dictionary<IStructuredDocument, string>();
        XElement columnExtensions = new XElement("PELTERA-COMPUTED-COLUMNS");
        XElement documentFolders = new XElement("PELTERA-DOCUMENT-FOLDERS");
        // Keyed by the relation type's name with ordinal comparison, so two relation type objects
        // with the same name share one ReqIF relation type.
        Dictionary<string, ReqIfSpecType> relationTypes = new Dictionary<string, ReqIfSpecType>(StringComparer.Ordinal);
        // Every identifier handed out through MakeId, and every stashed ReqIF.ID that is accepted,
        // is recorded here. Later candidates that clash get a numeric suffix or fall back to a
        // generated identifier.
        HashSet<string> usedIds = new HashSet<string>(StringComparer.Ordinal);
        // Keyed by a text signature of the constraint, for example "int:0:100" or "str:255", so
        // attribute definitions with identical bounds share one datatype.
        Dictionary<string, ReqIfDatatype> constrainedDatatypes =
            new Dictionary<string, ReqIfDatatype>(StringComparer.Ordinal);
        // Compared by reference: each selection definition object maps to the enumeration datatype
        // built for it. FillValues uses the same map to find the enum value identifiers.
        Dictionary<ISelectionAttributeDefinition, ReqIfDatatype> enumDatatypes =
            new Dictionary<ISelectionAttributeDefinition, ReqIfDatatype>(ReferenceEqualityComparer.Instance);

        // ------------------------------------------------------------------ 1. Spec types

        int docIndex = 0;
        // docIndex counts from 1 and appears in the object type, attribute definition,
        // specification and hierarchy identifiers, keeping documents apart.
        foreach (IStructuredDocument document in documents)
        {
            docIndex++;
            // The .strdoc suffix is StrictDoc's convention, not part of its name.
            string docName = TrimStrDoc(document.File.Name);

            // Scoped to one document: item types from different documents never share a ReqIF
            // object type, even when their names match.
            Dictionary<IStructuredDocumentItemType, ReqIfSpecType> objectTypes =
                new Dictionary<IStructuredDocumentItemType, ReqIfSpecType>();
            // Maps an item type and attribute name to the attribute definition identifier.
            // FillValues uses it to decide which values can be written at all.
            Dictionary<(IStructuredDocumentItemType Type, string Attribute), string> definitionIds =
                new Dictionary<(IStructuredDocumentItemType, string), string>();

            int typeIndex = 0;
            foreach (IStructuredDocumentItemType itemType in document.Configuration.ItemTypes)
            {
                typeIndex++;
                ReqIfSpecType objectType = new ReqIfSpecType
                {
                    Identifier = MakeId($"sfs-sot-{docIndex}-{typeIndex}", usedIds),
                    Kind = ReqIfSpecTypeKind.SpecObjectType,
                    LongName = itemType.Name,
                    LastChange = now,
                };

                int definitionIndex = 0;
                foreach (IAttributeDefinition definition in itemType.AttributeDefinitions)
                {
                    // The item's ReqIF.ID rides as the specification object's Identifier, so it is
                    // a definition we never declare.
                    if (definition.Name == "ReqIF.ID")
                    {
                        continue;
                    }

                    // Incremented only after the ReqIF.ID skip, so definition numbering has no gap
                    // where that attribute would have been.
                    definitionIndex++;
                    string definitionId = MakeId($"sfs-ad-{docIndex}-{typeIndex}-{definitionIndex}", usedIds);
                    definitionIds[(itemType, definition.Name)] = definitionId;

                    ReqIfAttributeDefinition attributeDefinition = new ReqIfAttributeDefinition
                    {
                        Identifier = definitionId,
                        LongName = definition.Name,
                        LastChange = now,
                    };

                    switch (definition.Type)
                    {
                        case EAttributeDataType.RichText:
                            attributeDefinition.Kind = ReqIfDatatypeKind.Xhtml;
                            attributeDefinition.DatatypeRef =
                                GetSimpleDatatype(ReqIfDatatypeKind.Xhtml, ref reqif, ref simpleDatatypes, usedIds, now).Identifier;
                            break;

                        case EAttributeDataType.Integer:
                        {
                            // The cast relies on an Integer-typed definition implementing
                            // IIntegerAttributeDefinition. The full int range counts as unbounded,
                            // so only narrower bounds, such as 0..100, produce a constrained
                            // datatype keyed "int:0:100".
                            IIntegerAttributeDatatypeConfig config =
                                ((IIntegerAttributeDefinition)definition).DatatypeConfig;
                            bool bounded = config.MinValue != int.MinValue || config.MaxValue != int.MaxValue;
                            attributeDefinition.Kind = ReqIfDatatypeKind.Integer;
                            attributeDefinition.DatatypeRef = bounded
                                ? GetConstrainedDatatype(
                                    ReqIfDatatypeKind.Integer,
                                    $"int:{config.MinValue}:{config.MaxValue}",
                                    d => { d.Min = Format(config.MinValue); d.Max = Format(config.MaxValue); },
                                    ref reqif, ref constrainedDatatypes, usedIds, now).Identifier
                                : GetSimpleDatatype(ReqIfDatatypeKind.Integer, ref reqif, ref simpleDatatypes, usedIds, now).Identifier;
                            break;
                        }

                        case EAttributeDataType.Real:
                        {
                            IRealAttributeDatatypeConfig config = ((IRealAttributeDefinition)definition).DatatypeConfig;
                            // Same rule as for integers, with double.MinValue and double.MaxValue
                            // meaning unbounded. The key is built with Format, so min 0 and max
                            // 1.5 give "real:0:1.5" whatever the current culture.
                            bool bounded = config.MinValue != double.MinValue || config.MaxValue != double.MaxValue;
                            attributeDefinition.Kind = ReqIfDatatypeKind.Real;
                            attributeDefinition.DatatypeRef = bounded
                                ? GetConstrainedDatatype(
                                    ReqIfDatatypeKind.Real,
                                    "real:" + Format(config.MinValue) + ":" + Format(config.MaxValue),
                                    d => { d.Accuracy = 15; d.Min = Format(config.MinValue); d.Max = Format(config.MaxValue); },
                                    ref reqif, ref constrainedDatatypes, usedIds, now).Identifier
                                : GetSimpleDatatype(ReqIfDatatypeKind.Real, ref reqif, ref simpleDatatypes, usedIds, now).Identifier;
                            break;
                        }

                        case EAttributeDataType.Boolean:
                            attributeDefinition.Kind = ReqIfDatatypeKind.Boolean;
                            attributeDefinition.DatatypeRef =
                                GetSimpleDatatype(ReqIfDatatypeKind.Boolean, ref reqif, ref simpleDatatypes, usedIds, now).Identifier;
                            break;

                        case EAttributeDataType.DateTime:
                            attributeDefinition.Kind = ReqIfDatatypeKind.Date;
                            attributeDefinition.DatatypeRef =
                                GetSimpleDatatype(ReqIfDatatypeKind.Date, ref reqif, ref simpleDatatypes, usedIds, now).Identifier;
                            break;

                        case EAttributeDataType.PlainText:
                        {
                            // A MaxLength of int.MaxValue means no limit and falls back to the
                            // shared string datatype, which declares 32000. Any other length, for
                            // example 255, gets its own datatype keyed "str:255".
                            int maxLength = ((IPlainTextAttributeDefinition)definition).DatatypeConfig.MaxLength;
                            attributeDefinition.Kind = ReqIfDatatypeKind.String;
                            attributeDefinition.DatatypeRef = maxLength == int.MaxValue
                                ? GetSimpleDatatype(ReqIfDatatypeKind.String, ref reqif, ref simpleDatatypes, usedIds, now).Identifier
                                : GetConstrainedDatatype(
                                    ReqIfDatatypeKind.String,
                                    $"str:{maxLength}",
                                    d => d.MaxLength = maxLength,
                                    ref reqif, ref constrainedDatatypes, usedIds, now).Identifier;
                            break;
                        }

                        case EAttributeDataType.Selection:
                            attributeDefinition.Kind = ReqIfDatatypeKind.Enumeration;
                            // EnumDatatypeFor builds a fresh enumeration for each selection
                            // definition and is not looked up in a cache first. Two definitions
                            // with the same choices therefore get two datatypes.
                            attributeDefinition.DatatypeRef =
                                EnumDatatypeFor((ISelectionAttributeDefinition)definition, reqif, usedIds, now, enumDatatypes).Identifier;
                            // Multi-selection is carried on the attribute definition, not on the
                            // datatype, so one enumeration shape works for single and multi-select
                            // use.
                            attributeDefinition.IsMultiValued = ((ISelectionAttributeDefinition)definition).IsMultiSelection;
                            break;

                        case EAttributeDataType.Computed:
                            // Computed attributes have no ReqIF counterpart; their evaluated values
                            // travel as plain string attributes of the item being evaluated. The
                            // expression travels too (a lossy export must say what is lost), routed
                            // through columnExtensions — never into the standard specification type.
                            attributeDefinition.Kind = ReqIfDatatypeKind.String;
                            attributeDefinition.DatatypeRef =
                                GetSimpleDatatype(ReqIfDatatypeKind.String, ref reqif, ref simpleDatatypes, usedIds, now).Identifier;
                            columnExtensions.Add(
                                new XElement(
                                    "COLUMN",
                                    new XAttribute("document", docName),
                                    new XAttribute("itemType", itemType.Name),
                                    new XAttribute("attribute", definition.Name),
                                    new XAttribute("expression", ((IComputedAttributeDefinition)definition).Expression)));
                            result.Notes.Add(
                                $"{docName}: computed column '{definition.Name}' exported as its evaluated values " +
                                "(expression recorded in TOOL-EXTENSIONS).");
                            break;

                        default:
                            attributeDefinition.Kind = ReqIfDatatypeKind.String;
                            attributeDefinition.DatatypeRef =
                                GetSimpleDatatype(ReqIfDatatypeKind.String, ref reqif, ref simpleDatatypes, usedIds, now).Identifier;
                            break;
                    }

                    // Attribute definitions are added in the item type's own definition order,
                    // which also fixes the definitionIndex numbering.
                    objectType.Attributes.Add(attributeDefinition);
                }

                // Recorded in objectTypes so the item pass below can look up the object type by
                // item.Type.
                reqif.SpecTypes.Add(objectType);
                objectTypes[itemType] = objectType;
            }

            // --------------------------------------------------------- 2. Specification tree

            ReqIfSpecification specification = new ReqIfSpecification
            {
                Identifier = MakeId($"sfs-spec-{docIndex}", usedIds),
                LongName = docName,
                TypeRef = moduleType.Identifier,
                LastChange = now,
            };
            reqif.Specifications.Add(specification);
            // Recorded so that passes 3 and 4 can tell whether a document was exported and find
            // its specification identifier.
            specificationIds[document] = specification.Identifier;

            // The project folder is per document (two documents may share a project-relative path);
            // it travels as a tool extension so the reader can restore the project tree.
            string folder = ProjectFolderOf(document);
            // An empty folder means the document sits directly under the project root, and no
            // DOCUMENT element is written for it.
            if (folder.Length > 0)
            {
                documentFolders.Add(
                    new XElement("DOCUMENT", new XAttribute("spec", specification.Identifier), new XAttribute("folder", folder)));
            }

            // The hierarchy is built in document order; a stack of (level, hierarchy-node) mirrors
            // the items' outline levels, so nesting reproduces the StrictDoc tree exactly.
            List<(int Level, ReqIfSpecHierarchy Node)> stack = new List<(int Level, ReqIfSpecHierarchy Node)>();

            int itemIndex = 0;
            foreach (IStructuredDocumentItem item in document.Items)
            {
                itemIndex++;
                // The stashed ReqIF.ID, when there is one not yet taken, becomes the specification
                // object's Identifier; otherwise one is derived from the item's unique id.
                string? stashedId = StashedId(item);
                // usedIds.Add both checks and claims the stashed identifier in one step. If an
                // earlier item or generated element already took it, this item gets a generated
                // identifier instead and the stashed value is dropped.
                string itemId = stashedId != null && usedIds.Add(stashedId)
                    ? stashedId
                    : MakeId($"sfs-obj-{item.UniqueId:N}", usedIds);
                // Recorded before relations are processed, so a link to an item in a later
                // document still resolves in pass 3.
                itemIds[item] = itemId;

                // The item's type must be one of the document configuration's item types,
                // otherwise the objectTypes lookup throws KeyNotFoundException.
                ReqIfSpecObject specObject = new ReqIfSpecObject
                {
                    Identifier = itemId,
                    TypeRef = objectTypes[item.Type].Identifier,
                    LastChange = now,
                };

                // Passing null for embedded files when useContainer is false tells the rich text
                // converter there is nowhere to put image bytes.
                FillValues(specObject, item, definitionIds, docName, result.Notes, useContainer ? reqif.EmbeddedFiles : null, enumDatatypes);

                reqif.SpecObjects.Add(specObject);

                ReqIfSpecHierarchy node = new ReqIfSpecHierarchy
                {
                    Identifier = MakeId($"sfs-sh-{docIndex}-{itemIndex}", usedIds),
                    ObjectRef = itemId,
                    LastChange = now,
                };

                // Levels below 1 are treated as 1, so such items attach at the top of the
                // specification.
                int level = Math.Max(1, item.Level);
                // Pops every open node at the same or a deeper level. For levels 1, 2, 2, 1, 3:
                // the second item nests under the first, the third pops the second and also nests
                // under the first, the fourth pops everything and becomes a root, and the fifth
                // nests directly under the fourth despite skipping level 2.
                while (stack.Count > 0 && stack[stack.Count - 1].Level >= level)
                {
                    stack.RemoveAt(stack.Count - 1);
                }

                // An empty stack means no shallower ancestor is open, so the node becomes a
                // top-level child of the specification.
                if (stack.Count == 0)
                {
                    specification.Children.Add(node);
                }
                else
                {
                    stack[stack.Count - 1].Node.Children.Add(node);
                }

                // Pushed after attaching so that the following items can nest under this node.
                stack.Add((level, node));
            }
        }

        // ------------------------------------- 3. Relations within and across documents

        int relationIndex = 0;
        // Counts links whose target is not a structured document item or is an item in a document
        // not passed to Export.
        int unresolvedLinks = 0;
        Dictionary<IStructuredDocumentItemRelation, string> itemRelationIds =
            new Dictionary<IStructuredDocumentItemRelation, string>();
        // Runs only after every document's items have identifiers, so forward and cross-document
        // links resolve.
        foreach (IStructuredDocument document in documents)
        {
            foreach (IStructuredDocumentItem item in document.Items)
            {
                foreach (IStructuredDocumentItemRelation relation in item.OutgoingRelations)
                {
                    // The pattern match and lookup together skip links to non-item targets and to
                    // items that were not exported.
                    if (!(relation.Target is IStructuredDocumentItem target)
                        || !itemIds.TryGetValue(target, out string? targetId))
                    {
                        unresolvedLinks++;
                        continue;
                    }

                    // A relation whose type is null or has no name contract falls into a shared
                    // relation type called "Default".
                    string relationTypeName = (relation.Type as INamedObjectRO)?.Name ?? "Default";
                    // Relation types are created lazily, the first time a name is seen, and
                    // declared once for the whole export.
                    if (!relationTypes.TryGetValue(relationTypeName, out ReqIfSpecType relationType))
                    {
                        relationType = new ReqIfSpecType
                        {
                            Identifier = MakeId("sfs-srt-" + Sanitize(relationTypeName), usedIds),
                            Kind = ReqIfSpecTypeKind.SpecRelationType,
                            LongName = relationTypeName,
                            LastChange = now,
                        };
                        relationTypes[relationTypeName] = relationType;
                        reqif.SpecTypes.Add(relationType);
                    }

                    ReqIfSpecRelation specRelation = new ReqIfSpecRelation
                    {
                        Identifier = MakeId($"sfs-rel-{++relationIndex}", usedIds),
                        TypeRef = relationType.Identifier,
                        SourceRef = itemIds[item],
                        TargetRef = targetId,
                        LastChange = now,
                    };
                    reqif.SpecRelations.Add(specRelation);
                    // Keyed by the relation object itself so pass 4 can turn document-relation
                    // members into SpecRelation identifiers.
                    itemRelationIds[relation] = specRelation.Identifier;
                }
            }
        }

        // A single aggregate note rather than one per link keeps the notes short when many links
        // point elsewhere.
        if (unresolvedLinks > 0)
        {
            result.Notes.Add($"{unresolvedLinks} item link(s) point outside the exported documents — not exported.");
        }

        // ---------------------- 4. Relations between whole documents (relation-group types)

        Dictionary<string, ReqIfSpecType> groupRelationTypes =
            new Dictionary<string, ReqIfSpecType>(StringComparer.Ordinal);
        int groupIndex = 0;
        foreach (IStructuredDocument document in documents)
        {
            // Defensive lookup: every document in the list was given a specification in pass 2.
            if (!specificationIds.TryGetValue(document, out string? sourceSpecId))
            {
                continue;
            }

            foreach (IDocumentsRelation documentsRelation in document.OutgoingDocumentsRelations)
            {
                // Document relations whose target is not among the exported documents are dropped
                // without a note.
                if (!(documentsRelation.Target is IStructuredDocument target)
                    || !specificationIds.TryGetValue(target, out string? targetSpecId))
                {
                    continue;
                }

                string typeName = documentsRelation.Type.Name;
                // Relation group types are cached by name, the same way item relation types are,
                // but in a separate dictionary and with the "sfs-rgt-" prefix.
                if (!groupRelationTypes.TryGetValue(typeName, out ReqIfSpecType groupType))
                {
                    groupType = new ReqIfSpecType
                    {
                        Identifier = MakeId("sfs-rgt-" + Sanitize(typeName), usedIds),
                        Kind = ReqIfSpecTypeKind.RelationGroupType,
                        LongName = typeName,
                        LastChange = now,
                    };
                    groupRelationTypes[typeName] = groupType;
                    reqif.SpecTypes.Add(groupType);
                }

                // A group is created even when none of its members resolve below, so a
                // document-level relation survives with an empty relation list.
                ReqIfRelationGroup group = new ReqIfRelationGroup
                {
                    Identifier = MakeId($"sfs-rg-{++groupIndex}", usedIds),
                    TypeRef = groupType.Identifier,
                    SourceSpecificationRef = sourceSpecId,
                    TargetSpecificationRef = targetSpecId,
                    LastChange = now,
                };

                // Only members that are item relations already exported in pass 3 are listed.
                // Anything else in Members is left out without a note.
                foreach (IDocumentElementsRelation elementsRelation in documentsRelation.Members)
                {
                    if (elementsRelation is IStructuredDocumentItemRelation itemRelation
                        && itemRelationIds.TryGetValue(itemRelation, out string? specRelationId))
                    {
                        group.SpecRelationRefs.Add(specRelationId);
                    }
                }

                reqif.RelationGroups.Add(group);
            }
        }

        // Counts every entry the rich text conversion stored in EmbeddedFiles during FillValues.
        // It is always zero when useContainer is false.
        int embeddedImages = reqif.EmbeddedFiles.Count;
        if (embeddedImages > 0)
        {
            result.Notes.Add($"{embeddedImages} image(s) embedded as container entries.");
        }

        // Extension elements are attached only when they have children, so an export without
        // computed columns or folders carries no empty extension blocks.
        if (columnExtensions.HasElements)
        {
            reqif.ToolExtensionsRaw.Add(columnExtensions);
        }

        if (documentFolders.HasElements)
        {
            reqif.ToolExtensionsRaw.Add(documentFolders);
        }

        return result;
    }

    /// <summary>
    /// Uses only the part of the project-relative path between the project root and the file name.
    /// </summary>
    private static string ProjectFolderOf(IStructuredDocument document)
    {
        // Backslashes are normalised and empty segments dropped, so "Proj\specs\sub\a.strdoc"
        // gives "specs/sub" and "Proj/a.strdoc" gives the empty string.
        string[] parts = document.File.ProjectRelativePath.Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries);
        // [0] is the project root, [last] the file name; what remains is the folder within the project.
        return parts.Length > 2 ? string.Join("/", parts.Skip(1).Take(parts.Length - 2)) : string.Empty;
    }

    /// <summary>
    /// Builds one ReqIF enumeration per selection definition, declares it in the document and
    /// records it under that definition for FillValues.
    /// </summary>
    private static ReqIfDatatype EnumDatatypeFor(
        ISelectionAttributeDefinition definition,
        ReqIfDocument reqif,
        HashSet<string> usedIds,
        DateTime now,
        IDictionary<ISelectionAttributeDefinition, ReqIfDatatype> enumDatatypes)
    {
        // The identifier comes from the sanitised definition name; a second definition with the
        // same name gets a "-2" suffix from MakeId.
        ReqIfDatatype datatype = new ReqIfDatatype
        {
            Identifier = MakeId("sfs-dt-enum-" + Sanitize(definition.Name), usedIds),
            Kind = ReqIfDatatypeKind.Enumeration,
            LongName = definition.Name,
            LastChange = now,
        };

        // Keys follow the order of AvailableChoices starting at 0. FillValues depends on this: a
        // choice's position in AvailableChoices is its index into EnumValues.
        long key = 0;
        foreach (ISelectionChoice choice in definition.DatatypeConfig.AvailableChoices)
        {
            // Value identifiers extend the datatype's identifier, for example
            // "sfs-dt-enum-Status-v0", "sfs-dt-enum-Status-v1", and are registered in usedIds like
            // the others.
            datatype.EnumValues.Add(
                new ReqIfEnumValue
                {
                    Identifier = MakeId(datatype.Identifier + "-v" + key.ToString(), usedIds),
                    LongName = choice.Name,
                    Key = key++,
                    OtherContent = string.Empty,
                    LastChange = now,
                });
        }

        // The datatype is added in full at once, after all its values exist.
        reqif.Datatypes.Add(datatype);
        enumDatatypes[definition] = datatype;
        return datatype;
    }

    /// <summary>
    /// Converts one item's attribute values into ReqIF values on specObject. Only values whose name
    /// has an attribute definition for the item's type are written; all others are skipped without
    /// a note.
    /// </summary>
    private static void FillValues(
        ReqIfSpecObject specObject,
        IStructuredDocumentItem item,
        IReadOnlyDictionary<(IStructuredDocumentItemType Type, string Attribute), string> definitionIds,
        string docName,
        List<string> notes,
        IDictionary<string, byte[]>? embeddedFiles,
        IReadOnlyDictionary<ISelectionAttributeDefinition, ReqIfDatatype> enumDatatypes)
    {
        // Values are written in the order the item lists them, not in the order the attribute
        // definitions are declared.
        foreach (IAttributeValue value in item.AttributeValues)
        {
            // The ReqIF.ID value is already used as the object's Identifier, and no definition
            // exists for it.
            if (value.Name == "ReqIF.ID")
            {
                continue;
            }

            // The lookup uses item.Type, so a value for an attribute the type does not declare, or
            // that was skipped, cannot be written.
            if (!definitionIds.TryGetValue((item.Type, value.Name), out string? definitionId))
            {
                continue;
            }

            switch (value)
            {
                // Plain text is written as it is; the datatype's MaxLength is declared but not
                // enforced here.
                case IPlainTextAttributeValue plain:
                    specObject.Values.Add(
                        new ReqIfAttributeValue
                        {
                            Kind = ReqIfDatatypeKind.String,
                            DefinitionRef = definitionId,
                            TheValue = plain.Value,
                        });
                    break;

                case IRichTextAttributeValue rich:
                {
                    // The converter reports through flattened whether it had to simplify content.
                    // When embeddedFiles is non-null it may also add image bytes there.
                    XElement xhtml = XhtmlRichText.ToXhtml(rich.Value, embeddedFiles, out bool flattened);
                    if (flattened)
                    {
                        notes.Add(
                            $"{docName}: rich text of '{value.Name}' in item {specObject.Identifier} used " +
                            "constructs beyond the XHTML subset — flattened.");
                    }

                    specObject.Values.Add(
                        new ReqIfAttributeValue
                        {
                            Kind = ReqIfDatatypeKind.Xhtml,
                            DefinitionRef = definitionId,
                            Xhtml = xhtml,
                        });
                    break;
                }

                // Invariant culture keeps negative numbers and digits in the form ReqIF readers
                // expect, whatever the machine's locale.
                case IIntegerAttributeValue integer:
                    specObject.Values.Add(
                        new ReqIfAttributeValue
                        {
                            Kind = ReqIfDatatypeKind.Integer,
                            DefinitionRef = definitionId,
                            TheValue = integer.Value.ToString(CultureInfo.InvariantCulture),
                        });
                    break;

                // The "R" round-trip format keeps enough digits to read back the same double
                // value.
                case IRealAttributeValue real:
                    specObject.Values.Add(
                        new ReqIfAttributeValue
                        {
                            Kind = ReqIfDatatypeKind.Real,
                            DefinitionRef = definitionId,
                            TheValue = real.Value.ToString("R", CultureInfo.InvariantCulture),
                        });
                    break;

                // Written as lowercase literals, the form xsd:boolean uses, rather than
                // bool.ToString's "True" or "False".
                case IBooleanAttributeValue boolean:
                    specObject.Values.Add(
                        new ReqIfAttributeValue
                        {
                            Kind = ReqIfDatatypeKind.Boolean,
                            DefinitionRef = definitionId,
                            TheValue = boolean.Value ? "true" : "false",
                        });
                    break;

                case IDateTimeAttributeValue date:
                    // An unset stamp has no value to state; no standard attribute is emitted for it.
                    if (!PelteRa.Models.Common.Attributes.Datatypes.DateTimeAttributeFormat.IsSet(date.Value))
                    {
                        break;
                    }

                    specObject.Values.Add(
                        new ReqIfAttributeValue
                        {
                            Kind = ReqIfDatatypeKind.Date,
                            DefinitionRef = definitionId,
                            TheValue = PelteRa.Models.Common.Attributes.Datatypes.DateTimeAttributeFormat.Serialize(date.Value),
                        });
                    break;

                // The value holds identifiers of enum values in the datatype built for this
                // selection definition, not the choice names.
                case ISelectionAttributeValue selection:
                {
                    ReqIfAttributeValue refValue = new ReqIfAttributeValue
                    {
                        Kind = ReqIfDatatypeKind.Enumeration,
                        DefinitionRef = definitionId,
                    };

                    // If no enumeration was built for this definition object, the value ends up
                    // with no references and is not written.
                    if (enumDatatypes.TryGetValue(selection.Definition, out ReqIfDatatype enumDatatype))
                    {
                        List<ISelectionChoice> choices = selection.Definition.DatatypeConfig.AvailableChoices.ToList();
                        foreach (ISelectionChoice choice in selection.Value.SelectedChoices)
                        {
                            // Matching by reference first finds the exact choice object; the name
                            // fallback covers choices that are equal in name but are different
                            // objects.
                            int index = choices.FindIndex(c => ReferenceEquals(c, choice));
                            if (index < 0)
                            {
                                index = choices.FindIndex(c => c.Name == choice.Name);
                            }

                            // Bounds check against the datatype's value list, which holds one
                            // entry per choice at the time EnumDatatypeFor ran.
                            if (index >= 0 && index < enumDatatype.EnumValues.Count)
                            {
                                refValue.EnumValueRefs.Add(enumDatatype.EnumValues[index].Identifier);
                            }
                        }
                    }

                    // A selection with nothing selected, or nothing that matches, writes no value
                    // at all rather than an empty reference list.
                    if (refValue.EnumValueRefs.Count > 0)
                    {
                        specObject.Values.Add(refValue);
                    }

                    break;
                }

                case IComputedAttributeValue computed:
                {
                    // Evaluated at export time against the item's own values through
                    // ItemValueSource, so the result matches what the item itself would compute.
                    ComputedExpressionResult evaluation = ComputedAttributeEvaluator.Evaluate(
                        computed.Expression,
                        value.Name,
                        new ItemValueSource(item));
                    // On success the number is written in invariant G15 form. A failed evaluation
                    // still writes a value, but with an empty string, so the attribute is present
                    // but blank.
                    specObject.Values.Add(
                        new ReqIfAttributeValue
                        {
                            Kind = ReqIfDatatypeKind.String,
                            DefinitionRef = definitionId,
                            TheValue = evaluation.IsSuccess
                                ? evaluation.Value.ToString("G15", CultureInfo.InvariantCulture)
                                : string.Empty,
                        });
                    break;
                }
            }
        }
    }

    /// <summary>Resolves references to the exported item's own attribute values.</summary>
    private sealed class ItemValueSource : IComputedValueSource
    {
        /// <summary>
        /// The item whose values the expression may reference; one instance is created for each
        /// computed value evaluated.
        /// </summary>
        private readonly IStructuredDocumentItem m_item;

        public ItemValueSource(IStructuredDocumentItem item)
        {
            m_item = item;
        }

        /// <summary>
        /// Returns the first value whose name matches, ignoring case, or null when no value has
        /// that name.
        /// </summary>
        public ComputedAttributeInfo? Find(string name)
        {
            foreach (IAttributeValue value in m_item.AttributeValues)
            {
                if (!string.Equals(value.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Integers and reals become numbers, and computed values pass their expression on
                // so the evaluator can resolve them in turn. Plain text is non-numeric with its
                // text, and any other kind, such as rich text, boolean or date, is non-numeric
                // with null.
                return value switch
                {
                    IComputedAttributeValue computed => ComputedAttributeInfo.Computed(computed.Expression),
                    IIntegerAttributeValue integer => ComputedAttributeInfo.Numeric(integer.Value),
                    IRealAttributeValue real => ComputedAttributeInfo.Numeric(real.Value),
                    IPlainTextAttributeValue plain => ComputedAttributeInfo.NonNumeric(plain.Value),
                    _ => ComputedAttributeInfo.NonNumeric(null),
                };
            }

            return null;
        }
    }

    /// <summary>
    /// Returns the item's ReqIF.ID text, or null when it is absent, not plain text, or only
    /// whitespace.
    /// </summary>
    private static string? StashedId(IStructuredDocumentItem item)
    {
        IAttributeValue? value = item.AttributeValues.FirstOrDefault(av => av.Name == "ReqIF.ID");
        // The name match here is exact and case-sensitive, the same as the skips in Export and
        // FillValues.
        return (value as IPlainTextAttributeValue)?.Value is { } text && !string.IsNullOrWhiteSpace(text) ? text : null;
    }

    /// <summary>
    /// The suffix test ignores case, so "Spec.StrDoc" becomes "Spec"; other names are returned
    /// unchanged.
    /// </summary>
    private static string TrimStrDoc(string name)
    {
        return name.EndsWith(".strdoc", StringComparison.OrdinalIgnoreCase)
            ? name.Substring(0, name.Length - ".strdoc".Length)
            : name;
    }

    /// <summary>
    /// Makes text usable inside an identifier by keeping letters, digits, '-', '.' and '_' and
    /// turning every other character into '-'. For example, "Parent of" becomes "Parent-of".
    /// </summary>
    private static string Sanitize(string raw)
    {
        StringBuilder builder = new StringBuilder(raw.Length);
        foreach (char ch in raw)
        {
            builder.Append(char.IsLetterOrDigit(ch) || ch == '-' || ch == '.' || ch == '_' ? ch : '-');
        }

        string result = builder.ToString();
        // A leading underscore is added when the result is empty or starts with a digit, so ""
        // becomes "_" and "2x" becomes "_2x".
        return result.Length > 0 && !char.IsDigit(result[0]) ? result : "_" + result;
    }

    /// <summary>
    /// Sanitises the candidate and claims it in usedIds. On a clash it tries "-2", "-3" and so on.
    /// For example, "sfs-srt-A B" and "sfs-srt-A-B" both sanitise to "sfs-srt-A-B", so the second
    /// becomes "sfs-srt-A-B-2".
    /// </summary>
    private static string MakeId(string candidate, HashSet<string> usedIds)
    {
        string id = Sanitize(candidate);
        string unique = id;
        int suffix = 2;
        while (!usedIds.Add(unique))
        {
            unique = $"{id}-{suffix++}";
        }

        return unique;
    }

    /// <summary>
    /// Returns the one unconstrained datatype for a kind, creating and declaring it on first
    /// request and returning the cached instance afterwards.
    /// </summary>
    private static ReqIfDatatype GetSimpleDatatype(
        ReqIfDatatypeKind kind,
        ref ReqIfDocument reqif,
        ref Dictionary<ReqIfDatatypeKind, ReqIfDatatype> simpleDatatypes,
        HashSet<string> usedIds,
        DateTime now)
    {
        if (simpleDatatypes.TryGetValue(kind, out ReqIfDatatype existing))
        {
            return existing;
        }

        ReqIfDatatype datatype;
        switch (kind)
        {
            case ReqIfDatatypeKind.String:
                // Fixed identifiers such as this are passed straight to MakeDatatype and do not go
                // through MakeId or usedIds.
                datatype = MakeDatatype("sfs-dt-string", kind, d => d.MaxLength = 32000, ref reqif, usedIds, now);
                break;
            case ReqIfDatatypeKind.Xhtml:
                datatype = MakeDatatype("sfs-dt-xhtml", kind, null, ref reqif, usedIds, now);
                break;
            case ReqIfDatatypeKind.Integer:
                // The bounds are the full Int32 range, the same range the Integer case in Export
                // treats as unbounded.
                datatype = MakeDatatype(
                    "sfs-dt-integer", kind, d => { d.Min = "-2147483648"; d.Max = "2147483647"; }, ref reqif, usedIds, now);
                break;
            case ReqIfDatatypeKind.Real:
                // Accuracy 15 with bounds of plus or minus 1E12 is the default for real attributes
                // that declare no narrower range.
                datatype = MakeDatatype(
                    "sfs-dt-real", kind, d => { d.Accuracy = 15; d.Min = "-1E12"; d.Max = "1E12"; }, ref reqif, usedIds, now);
                break;
            case ReqIfDatatypeKind.Boolean:
                datatype = MakeDatatype("sfs-dt-boolean", kind, null, ref reqif, usedIds, now);
                break;
            case ReqIfDatatypeKind.Date:
                datatype = MakeDatatype("sfs-dt-date", kind, null, ref reqif, usedIds, now);
                break;
            default:
                // Enumeration has no simple form, because each selection needs its own values;
                // callers use EnumDatatypeFor instead.
                throw new ArgumentOutOfRangeException(nameof(kind), kind, "no simple datatype for this kind");
        }

        simpleDatatypes[kind] = datatype;
        return datatype;
    }

    /// <summary>
    /// Returns the datatype cached under key, or builds one by applying init after the common
    /// fields are set.
    /// </summary>
    private static ReqIfDatatype GetConstrainedDatatype(
        ReqIfDatatypeKind kind,
        string key,
        Action<ReqIfDatatype> init,
        ref ReqIfDocument reqif,
        ref Dictionary<string, ReqIfDatatype> constrainedDatatypes,
        HashSet<string> usedIds,
        DateTime now)
    {
        if (constrainedDatatypes.TryGetValue(key, out ReqIfDatatype existing))
        {
            return existing;
        }

        // The number is the count of constrained datatypes of all kinds plus one, so after one
        // string datatype the first integer one is "sfs-dt-integer-2".
        ReqIfDatatype datatype = MakeDatatype(
            MakeId($"sfs-dt-{kind.ToString().ToLowerInvariant()}-{constrainedDatatypes.Count + 1}", usedIds),
            kind, init, ref reqif, usedIds, now);
        constrainedDatatypes[key] = datatype;
        return datatype;
    }

    /// <summary>
    /// Creates a datatype with identifier, kind, name and timestamp, lets init add kind-specific
    /// facets, and declares it in the document. The id is used as given.
    /// </summary>
    private static ReqIfDatatype MakeDatatype(
        string id, ReqIfDatatypeKind kind, Action<ReqIfDatatype>? init, ref ReqIfDocument reqif, HashSet<string> usedIds, DateTime now)
    {
        ReqIfDatatype datatype = new ReqIfDatatype
        {
            Identifier = id,
            Kind = kind,
            LongName = kind.ToString(),
            LastChange = now,
        };
        // init runs after the base fields are set, so it can also override them.
        init?.Invoke(datatype);
        reqif.Datatypes.Add(datatype);
        return datatype;
    }

    /// <summary>
    /// A null format means the general format, and invariant culture keeps '.' as the decimal
    /// separator: 2.5 always gives "2.5", even under cultures that write "2,5".
    /// </summary>
    internal static string Format(IFormattable number) => number.ToString(null, CultureInfo.InvariantCulture);
}
