/*
 * Turns an in-memory ReqIF model into XML and writes it to disk, either as one XML file or as a
 * zip container. Write picks the format from the file extension and works through a temporary
 * file. ToXml builds the whole tree in one pass: it adds the header, then the core sections in a
 * fixed order, then any tool extensions. Each section has its own Write helper. Every identifiable
 * element goes through WriteIdentifiable, and every datatype-dependent element name comes from
 * KindSuffix.
 */
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;

namespace PelteRa.Interop.ReqIF;

/// <summary>
/// Serialises a <c>ReqIfDocument</c> to ReqIF 1.0.1. <c>.reqif</c> paths get a plain XML file;
/// <c>.reqifz</c> paths get a container whose central directory has the main document first and
/// the stored <c>EmbeddedFiles</c> after it. Writes are atomic: the document lands under a
/// temporary name and is moved into place only after it saved completely.
/// </summary>
public static class ReqIfWriter
{
    /// <summary>
    /// Taken from the reader so that anything written here sits in the namespace the reader looks
    /// for when it loads the file back.
    /// </summary>
    private static readonly XNamespace NS = ReqIfReader.NS;

    public static void Write(ReqIfDocument doc, string path)
    {
        // The temporary name is the target path plus ".tmp". For example, "a.reqifz" is staged as
        // "a.reqifz.tmp".
        string temp = path + ".tmp";
        try
        {
            // The extension test ignores case, so ".REQIFZ" also produces a container. Any other
            // extension gets plain XML. The inner entry name comes from the final path, not the
            // temp path. For "spec.reqifz" the entry is "spec.reqif", with no ".tmp" in it.
            if (path.EndsWith(".reqifz", StringComparison.OrdinalIgnoreCase))
                WriteContainer(doc, temp, Path.GetFileNameWithoutExtension(path) + ".reqif");
            else
                ToXml(doc).Save(temp);
            // Moving with overwrite replaces an existing target in one step. After a successful
            // move the temp file is gone, so the finally block only finds a file when saving or
            // moving failed.
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // This runs on success and on failure. It removes a partial temp file left by an
            // exception in Save, the container writer or the move.
            if (File.Exists(temp))
            {
                try { File.Delete(temp); }
                catch (IOException) { /* a leaked temp file must not mask the original error */ }
            }
        }
    }

    private static void WriteContainer(ReqIfDocument doc, string path, string entryName)
    {
        // Disposal runs in reverse order of declaration. The archive is therefore closed, and its
        // central directory written, before the file stream closes.
        using var output = File.Create(path);
        using var archive = new ZipArchive(output, ZipArchiveMode.Create);
        // Create mode lets only one entry stream be open at a time. This block closes the main
        // entry before the first embedded file's entry is created. Entries are stored in the order
        // they are created, so the main document always comes first.
        using (var mainStream = archive.CreateEntry(entryName).Open())
            ToXml(doc).Save(mainStream);
        // Each pair is a name and its raw bytes. The whole array is copied unchanged into an entry
        // of that name.
        foreach (var (name, data) in doc.EmbeddedFiles)
        {
            using var entryStream = archive.CreateEntry(name).Open();
            entryStream.Write(data, 0, data.Length);
        }
    }

    /// <summary>
    /// A section element is added only when its collection has items, so an empty document yields
    /// an empty CORE-CONTENT wrapper. The order of the Add calls fixes the order of the sections in
    /// the output.
    /// </summary>
    public static XDocument ToXml(ReqIfDocument doc)
    {
        var content = new XElement(NS + "REQ-IF-CONTENT");
        if (doc.Datatypes.Count > 0)
            content.Add(new XElement(NS + "DATATYPES", doc.Datatypes.Select(WriteDatatype)));
        if (doc.SpecTypes.Count > 0)
            content.Add(new XElement(NS + "SPEC-TYPES", doc.SpecTypes.Select(WriteSpecType)));
        if (doc.SpecObjects.Count > 0)
            content.Add(new XElement(NS + "SPEC-OBJECTS", doc.SpecObjects.Select(WriteSpecObject)));
        if (doc.SpecRelations.Count > 0)
            content.Add(new XElement(NS + "SPEC-RELATIONS", doc.SpecRelations.Select(WriteSpecRelation)));
        if (doc.Specifications.Count > 0)
            content.Add(new XElement(NS + "SPECIFICATIONS", doc.Specifications.Select(WriteSpecification)));
        if (doc.RelationGroups.Count > 0)
            content.Add(new XElement(NS + "SPEC-RELATION-GROUPS", doc.RelationGroups.Select(WriteRelationGroup)));

        // REQ-IF-TOOL-EXTENSIONS is declared after CORE-CONTENT in the 1.0.1 schema
        // (reqif.xsd sequence: THE-HEADER, CORE-CONTENT, TOOL-EXTENSIONS?).
        var root = new XElement(NS + "REQ-IF",
            new XAttribute(XNamespace.Xmlns + "xhtml", ReqIfReader.XHTML.NamespaceName),
            new XElement(NS + "THE-HEADER", WriteHeader(doc.Header)),
            new XElement(NS + "CORE-CONTENT", content));
        // Each stored extension element is copied, so the document's own elements are not moved
        // into this new tree.
        if (doc.ToolExtensionsRaw.Count > 0)
        {
            root.Add(new XElement(NS + "TOOL-EXTENSIONS",
                doc.ToolExtensionsRaw.Select(e => new XElement(e))));
        }

        // The declaration states UTF-8 and leaves the standalone flag out.
        return new XDocument(new XDeclaration("1.0", "UTF-8", null), root);
    }

    /// <summary>
    /// A value of unspecified kind is treated as UTC, so it is written with a "Z" suffix. Local and
    /// UTC values keep their own kind, giving an offset or "Z" in round-trip format.
    /// </summary>
    private static string Timestamp(DateTime value) =>
        XmlConvert.ToString(value.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(value, DateTimeKind.Utc)
            : value, XmlDateTimeSerializationMode.RoundtripKind);

    /// <summary>
    /// Attributes are set in alphabetical order of name. DESC, LONG-NAME and the alternative ID are
    /// written only when they are present. IDENTIFIER and LAST-CHANGE are always written.
    /// </summary>
    private static void WriteIdentifiable(XElement e, ReqIfIdentifiable source)
    {
        if (source.Desc != null)
            e.SetAttributeValue("DESC", source.Desc);
        e.SetAttributeValue("IDENTIFIER", source.Identifier);
        e.SetAttributeValue("LAST-CHANGE", Timestamp(source.LastChange));
        if (source.LongName != null)
            e.SetAttributeValue("LONG-NAME", source.LongName);
        if (source.AlternativeId != null)
        {
            // The outer element is the container. The inner element of the same name carries the
            // identifier.
            e.Add(new XElement(NS + "ALTERNATIVE-ID",
                new XElement(NS + "ALTERNATIVE-ID",
                    new XAttribute("IDENTIFIER", source.AlternativeId))));
        }
    }

    private static XElement WriteHeader(ReqIfHeader header)
    {
        // Elements are added in alphabetical order by name. Only COMMENT, REPOSITORY-ID and TITLE
        // are left out when they are null.
        var root = new XElement(NS + "REQ-IF-HEADER",
            new XAttribute("IDENTIFIER", header.Identifier));
        if (header.Comment != null)
            root.Add(new XElement(NS + "COMMENT", header.Comment));
        root.Add(new XElement(NS + "CREATION-TIME", Timestamp(header.CreationTime)));
        if (header.RepositoryId != null)
            root.Add(new XElement(NS + "REPOSITORY-ID", header.RepositoryId));
        root.Add(new XElement(NS + "REQ-IF-TOOL-ID", header.ReqIfToolId));
        root.Add(new XElement(NS + "REQ-IF-VERSION", header.ReqIfVersion));
        root.Add(new XElement(NS + "SOURCE-TOOL-ID", header.SourceToolId));
        if (header.Title != null)
            root.Add(new XElement(NS + "TITLE", header.Title));
        return root;
    }

    /// <summary>
    /// Any kind not listed here maps to "XHTML". The suffix is combined into element and reference
    /// names. For example, Integer gives DATATYPE-DEFINITION-INTEGER and
    /// ATTRIBUTE-DEFINITION-INTEGER-REF.
    /// </summary>
    private static string KindSuffix(ReqIfDatatypeKind kind) => kind switch
    {
        ReqIfDatatypeKind.Boolean => "BOOLEAN",
        ReqIfDatatypeKind.Date => "DATE",
        ReqIfDatatypeKind.Integer => "INTEGER",
        ReqIfDatatypeKind.Real => "REAL",
        ReqIfDatatypeKind.String => "STRING",
        ReqIfDatatypeKind.Enumeration => "ENUMERATION",
        _ => "XHTML",
    };

    private static XElement WriteDatatype(ReqIfDatatype datatype)
    {
        var e = new XElement(NS + $"DATATYPE-DEFINITION-{KindSuffix(datatype.Kind)}");
        WriteIdentifiable(e, datatype);
        // Each bound is written only when set, so a datatype carries only the limits it has.
        if (datatype.Min != null) e.SetAttributeValue("MIN", datatype.Min);
        if (datatype.Max != null) e.SetAttributeValue("MAX", datatype.Max);
        if (datatype.MaxLength != null) e.SetAttributeValue("MAX-LENGTH", datatype.MaxLength);
        if (datatype.Accuracy != null) e.SetAttributeValue("ACCURACY", datatype.Accuracy);
        if (datatype.EnumValues.Count > 0)
        {
            e.Add(new XElement(NS + "SPECIFIED-VALUES", datatype.EnumValues.Select(v =>
            {
                var value = new XElement(NS + "ENUM-VALUE");
                WriteIdentifiable(value, v);
                // A PROPERTIES/EMBEDDED-VALUE block is added only when the key or the other
                // content exists. Within it, each attribute is set only when it is not null.
                if (v.Key != null || v.OtherContent != null)
                {
                    var embedded = new XElement(NS + "EMBEDDED-VALUE");
                    if (v.Key != null) embedded.SetAttributeValue("KEY", v.Key);
                    if (v.OtherContent != null) embedded.SetAttributeValue("OTHER-CONTENT", v.OtherContent);
                    value.Add(new XElement(NS + "PROPERTIES", embedded));
                }
                return value;
            })));
        }
        return e;
    }

    private static XElement WriteSpecType(ReqIfSpecType specType)
    {
        // Any kind not listed here is written as RELATION-GROUP-TYPE.
        string kind = specType.Kind switch
        {
            ReqIfSpecTypeKind.SpecObjectType => "SPEC-OBJECT-TYPE",
            ReqIfSpecTypeKind.SpecificationType => "SPECIFICATION-TYPE",
            ReqIfSpecTypeKind.SpecRelationType => "SPEC-RELATION-TYPE",
            _ => "RELATION-GROUP-TYPE",
        };
        var e = new XElement(NS + kind);
        WriteIdentifiable(e, specType);
        if (specType.Attributes.Count > 0)
        {
            e.Add(new XElement(NS + "SPEC-ATTRIBUTES", specType.Attributes.Select(def =>
            {
                var attribute = new XElement(NS + $"ATTRIBUTE-DEFINITION-{KindSuffix(def.Kind)}");
                WriteIdentifiable(attribute, def);
                // MULTI-VALUED is written only for enumeration attributes, and it is written there
                // even when it is false.
                if (def.Kind == ReqIfDatatypeKind.Enumeration)
                    attribute.SetAttributeValue("MULTI-VALUED", def.IsMultiValued);
                if (def.IsEditable != null)
                    attribute.SetAttributeValue("IS-EDITABLE", def.IsEditable);
                // The reference element name follows the attribute's own kind. An attribute of
                // kind Real therefore points through DATATYPE-DEFINITION-REAL-REF.
                attribute.Add(new XElement(NS + "TYPE",
                    new XElement(NS + $"DATATYPE-DEFINITION-{KindSuffix(def.Kind)}-REF", def.DatatypeRef)));
                return attribute;
            })));
        }
        return e;
    }

    /// <summary>
    /// Each value's element name and layout depend on its kind. A value of kind String becomes
    /// ATTRIBUTE-VALUE-STRING, with THE-VALUE as an attribute and a DEFINITION reference.
    /// </summary>
    private static XElement WriteValues(IReadOnlyList<ReqIfAttributeValue> values) =>
        new(NS + "VALUES", values.Select(value =>
        {
            var attributeValue = new XElement(NS + $"ATTRIBUTE-VALUE-{KindSuffix(value.Kind)}");
            switch (value.Kind)
            {
                case ReqIfDatatypeKind.Enumeration:
                    attributeValue.Add(new XElement(NS + "DEFINITION",
                        new XElement(NS + "ATTRIBUTE-DEFINITION-ENUMERATION-REF", value.DefinitionRef)));
                    // This inner VALUES element lists the chosen enumeration values by reference.
                    // It is nested inside the outer VALUES element that this method returns.
                    attributeValue.Add(new XElement(NS + "VALUES", value.EnumValueRefs.Select(r =>
                        new XElement(NS + "ENUM-VALUE-REF", r))));
                    break;
                case ReqIfDatatypeKind.Xhtml:
                    // IS-SIMPLIFIED is written only when it has been set.
                    if (value.IsSimplified != null)
                        attributeValue.SetAttributeValue("IS-SIMPLIFIED", value.IsSimplified);
                    attributeValue.Add(new XElement(NS + "DEFINITION",
                        new XElement(NS + "ATTRIBUTE-DEFINITION-XHTML-REF", value.DefinitionRef)));
                    // Deep copy into the output tree: the regenerated host declares the xhtml
                    // prefix on the root, so every nested xhtml element resolves.
                    attributeValue.Add(new XElement(NS + "THE-VALUE",
                        value.Xhtml == null ? null : new XElement(value.Xhtml)));
                    break;
                default:
                    // Scalar kinds carry their value as an attribute rather than as a child
                    // element.
                    attributeValue.SetAttributeValue("THE-VALUE", value.TheValue);
                    attributeValue.Add(new XElement(NS + "DEFINITION",
                        new XElement(NS + $"ATTRIBUTE-DEFINITION-{KindSuffix(value.Kind)}-REF", value.DefinitionRef)));
                    break;
            }
            return attributeValue;
        }));

    private static XElement WriteSpecObject(ReqIfSpecObject specObject)
    {
        var e = new XElement(NS + "SPEC-OBJECT");
        WriteIdentifiable(e, specObject);
        // VALUES is omitted when there are no values. TYPE is always written after it.
        if (specObject.Values.Count > 0)
            e.Add(WriteValues(specObject.Values));
        e.Add(new XElement(NS + "TYPE", new XElement(NS + "SPEC-OBJECT-TYPE-REF", specObject.TypeRef)));
        return e;
    }

    private static XElement WriteRelationGroup(ReqIfRelationGroup group)
    {
        var e = new XElement(NS + "RELATION-GROUP");
        WriteIdentifiable(e, group);
        // The children follow a fixed order: source specification, optional relation references,
        // target specification, then type.
        e.Add(new XElement(NS + "SOURCE-SPECIFICATION",
            new XElement(NS + "SPECIFICATION-REF", group.SourceSpecificationRef)));
        if (group.SpecRelationRefs.Count > 0)
        {
            e.Add(new XElement(NS + "SPEC-RELATIONS", group.SpecRelationRefs.Select(r =>
                new XElement(NS + "SPEC-RELATION-REF", r))));
        }
        e.Add(new XElement(NS + "TARGET-SPECIFICATION",
            new XElement(NS + "SPECIFICATION-REF", group.TargetSpecificationRef)));
        e.Add(new XElement(NS + "TYPE",
            new XElement(NS + "RELATION-GROUP-TYPE-REF", group.TypeRef)));
        return e;
    }

    private static XElement WriteSpecRelation(ReqIfSpecRelation relation)
    {
        var e = new XElement(NS + "SPEC-RELATION");
        WriteIdentifiable(e, relation);
        if (relation.Values.Count > 0)
            e.Add(WriteValues(relation.Values));
        // Source and target both point at spec objects. The type reference is added last.
        e.Add(new XElement(NS + "SOURCE", new XElement(NS + "SPEC-OBJECT-REF", relation.SourceRef)));
        e.Add(new XElement(NS + "TARGET", new XElement(NS + "SPEC-OBJECT-REF", relation.TargetRef)));
        e.Add(new XElement(NS + "TYPE", new XElement(NS + "SPEC-RELATION-TYPE-REF", relation.TypeRef)));
        return e;
    }

    /// <summary>
    /// This calls itself once for each child, so the output nests as deeply as the hierarchy does.
    /// CHILDREN appears only under nodes that have children.
    /// </summary>
    private static XElement WriteHierarchy(ReqIfSpecHierarchy node)
    {
        var e = new XElement(NS + "SPEC-HIERARCHY");
        WriteIdentifiable(e, node);
        e.Add(new XElement(NS + "OBJECT", new XElement(NS + "SPEC-OBJECT-REF", node.ObjectRef)));
        if (node.Children.Count > 0)
            e.Add(new XElement(NS + "CHILDREN", node.Children.Select(WriteHierarchy)));
        return e;
    }

    private static XElement WriteSpecification(ReqIfSpecification specification)
    {
        var e = new XElement(NS + "SPECIFICATION");
        WriteIdentifiable(e, specification);
        if (specification.Values.Count > 0)
            e.Add(WriteValues(specification.Values));
        // The specification's TYPE comes after its values and before its top-level hierarchy
        // nodes.
        e.Add(new XElement(NS + "TYPE", new XElement(NS + "SPECIFICATION-TYPE-REF", specification.TypeRef)));
        if (specification.Children.Count > 0)
            e.Add(new XElement(NS + "CHILDREN", specification.Children.Select(WriteHierarchy)));
        return e;
    }
}
