/*
 * Turns a ReqIF exchange file into a ReqIfDocument graph. Read(path) routes zip containers to
 * ReadContainer and plain files through Read(stream). Both paths end in Parse, which first moves
 * any other root namespace into NS and then fills the document from the header, the six
 * CORE-CONTENT sections and TOOL-EXTENSIONS. Every cross-reference is stored as the text of the
 * referencing element; none is resolved or checked here. The namespace rewrite changes the
 * XDocument passed in, so callers of Parse see their tree renamed.
 */
namespace PelteRa.Interop.ReqIF;

using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;

/// <summary>
/// Canonical ReqIF exchange reader (ReqIF 1.2, ISO/IEC 17369:2014;
/// namespace http://www.omg.org/spec/ReqIF/20110401/reqif.xsd). Textual
/// XML processing via native .NET. Reads plain .reqif files and .reqifz zip
/// containers; documents in another namespace (e.g. legacy "reqif-part3/20101001")
/// are read in normalised form.
/// </summary>
public static class ReqIfReader
{
    /// <summary>
    /// Every element lookup below is qualified with NS, so an element outside it would be missed;
    /// Parse renames the legacy root namespace into NS for this reason.
    /// </summary>
    public static readonly XNamespace NS = "http://www.omg.org/spec/ReqIF/20110401/reqif.xsd";
    public static readonly XNamespace XHTML = "http://www.w3.org/1999/xhtml";

    public static ReqIfDocument Read(string path)
    {
        // The extension test ignores case, and ".zip" counts as a container too; any other path,
        // whatever its extension, is parsed as XML.
        if (path.EndsWith(".reqifz", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            return ReadContainer(path);
        }
        using var stream = File.OpenRead(path);
        return Read(stream);
    }

    public static ReqIfDocument Read(Stream stream)
    {
        // PreserveWhitespace keeps whitespace text nodes, which matters for the XHTML payloads
        // that ParseValues copies verbatim.
        var xdoc = XDocument.Load(stream, LoadOptions.PreserveWhitespace);
        return Parse(xdoc);
    }

    public static ReqIfDocument Parse(XDocument xml)
    {
        var root = xml.Root ?? throw new InvalidDataException("Empty ReqIF document.");
        // Only the local name is checked here, so a REQ-IF root in any namespace gets past this
        // test.
        if (root.Name.LocalName != "REQ-IF")
        {
            throw new InvalidDataException($"Not a ReqIF exchange document (root element is '{root.Name.LocalName}').");
        }
        // Only elements in the root's own namespace are renamed; elements in other namespaces,
        // such as embedded XHTML, keep theirs. Attributes are read unqualified, so they need no
        // rename.
        if (root.Name.Namespace != NS)
        {
            // Legacy per-element-namespace documents (reqif-part3/20101001): normalise.
            var legacy = root.Name.Namespace;
            foreach (var element in root.DescendantsAndSelf().Where(e => e.Name.Namespace == legacy))
            {
                element.Name = NS + element.Name.LocalName;
            }
            root = xml.Root!;
        }

        var doc = new ReqIfDocument();
        var header = root.Element(NS + "THE-HEADER")?.Element(NS + "REQ-IF-HEADER");
        if (header is not null)
        {
            doc.Header = ParseHeader(header);
        }
        // Each section is parsed independently and in document order. A missing wrapper yields an
        // empty list, and no step depends on an earlier list because references stay as identifier
        // strings.
        var content = root.Element(NS + "CORE-CONTENT")?.Element(NS + "REQ-IF-CONTENT");
        if (content is not null)
        {
            foreach (var e in Children(content, "DATATYPES"))
            {
                doc.Datatypes.Add(ParseDatatype(e));
            }
            foreach (var e in Children(content, "SPEC-TYPES"))
            {
                doc.SpecTypes.Add(ParseSpecType(e));
            }
            foreach (var e in Children(content, "SPEC-OBJECTS"))
            {
                doc.SpecObjects.Add(ParseSpecObject(e));
            }
            foreach (var e in Children(content, "SPEC-RELATIONS"))
            {
                doc.SpecRelations.Add(ParseSpecRelation(e));
            }
            foreach (var e in Children(content, "SPECIFICATIONS"))
            {
                doc.Specifications.Add(ParseSpecification(e));
            }
            foreach (var e in Children(content, "SPEC-RELATION-GROUPS"))
            {
                doc.RelationGroups.Add(ParseRelationGroup(e));
            }
        }
        var ext = root.Element(NS + "TOOL-EXTENSIONS");
        if (ext is not null)
        {
            // new XElement(e) makes a deep copy, so the stored extensions are detached from the
            // source XDocument.
            doc.ToolExtensionsRaw.AddRange(ext.Elements().Select(e => new XElement(e)));
        }
        return doc;
    }

    private static ReqIfDocument ReadContainer(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        // A .reqif entry wins over a .xml one. Within each test the first match in archive order
        // is taken; for example, with "a.xml" and "b.reqif" present, "b.reqif" is read.
        ZipArchiveEntry entry = zip.Entries.FirstOrDefault(e => e.Name.EndsWith(".reqif", StringComparison.OrdinalIgnoreCase))
            ?? zip.Entries.FirstOrDefault(e => e.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException("The .reqifz container has no .reqif entry.");
        ReqIfDocument doc;
        // The entry stream is disposed before the other entries are opened; only one entry stream
        // is open at a time.
        using (var stream = entry.Open())
        {
            doc = Read(stream);
        }
        // Length > 0 skips directory entries and empty files. Keys are full archive paths in a
        // case-insensitive dictionary, so two paths differing only in case leave the later entry's
        // bytes.
        foreach (var other in zip.Entries.Where(e => e != entry && e.Length > 0))
        {
            using var s = other.Open();
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            doc.EmbeddedFiles[other.FullName] = ms.ToArray();
        }
        return doc;
    }

    /// <summary>
    /// Yields the children of a section wrapper such as DATATYPES, or nothing when the wrapper is
    /// absent.
    /// </summary>
    private static IEnumerable<XElement> Children(XElement content, string wrapper)
        => content.Element(NS + wrapper)?.Elements() ?? Enumerable.Empty<XElement>();

    private static void ParseIdentifiable(XElement e, ReqIfIdentifiable target)
    {
        target.Identifier = (string?)e.Attribute("IDENTIFIER") ?? string.Empty;
        target.LongName = (string?)e.Attribute("LONG-NAME");
        target.Desc = (string?)e.Attribute("DESC");
        // A missing LAST-CHANGE becomes the current UTC time, so reading the same file twice gives
        // different values. A malformed one makes XmlConvert throw a FormatException.
        var lastChange = (string?)e.Attribute("LAST-CHANGE");
        target.LastChange = lastChange is null
            ? DateTime.UtcNow
            : XmlConvert.ToDateTime(lastChange, XmlDateTimeSerializationMode.RoundtripKind);
        // Reads the nested ALTERNATIVE-ID/ALTERNATIVE-ID element's IDENTIFIER attribute; if either
        // level is missing the value is null.
        target.AlternativeId = (string?)e.Element(NS + "ALTERNATIVE-ID")?.Element(NS + "ALTERNATIVE-ID")?.Attribute("IDENTIFIER");
    }

    /// <summary>
    /// The header does not go through ParseIdentifiable, so only its IDENTIFIER is read. Missing
    /// tool IDs become empty strings rather than the class defaults, while a missing version falls
    /// back to "1.0".
    /// </summary>
    private static ReqIfHeader ParseHeader(XElement e) => new()
    {
        Identifier = (string?)e.Attribute("IDENTIFIER") ?? string.Empty,
        Comment = (string?)e.Element(NS + "COMMENT"),
        RepositoryId = (string?)e.Element(NS + "REPOSITORY-ID"),
        ReqIfToolId = (string?)e.Element(NS + "REQ-IF-TOOL-ID") ?? string.Empty,
        ReqIfVersion = (string?)e.Element(NS + "REQ-IF-VERSION") ?? "1.0",
        SourceToolId = (string?)e.Element(NS + "SOURCE-TOOL-ID") ?? string.Empty,
        Title = (string?)e.Element(NS + "TITLE"),
        CreationTime = (string?)e.Element(NS + "CREATION-TIME") is { } t
            ? XmlConvert.ToDateTime(t, XmlDateTimeSerializationMode.RoundtripKind)
            : DateTime.UtcNow,
    };

    /// <summary>
    /// Matches on the element-name suffix, so "DATATYPE-DEFINITION-XHTML" gives Xhtml and
    /// "ATTRIBUTE-VALUE-ENUMERATION" gives Enumeration. An unmatched name throws and aborts the
    /// whole parse.
    /// </summary>
    private static ReqIfDatatypeKind KindFromName(string localName) => localName switch
    {
        var n when n.EndsWith("-BOOLEAN", StringComparison.Ordinal) => ReqIfDatatypeKind.Boolean,
        var n when n.EndsWith("-DATE", StringComparison.Ordinal) => ReqIfDatatypeKind.Date,
        var n when n.EndsWith("-INTEGER", StringComparison.Ordinal) => ReqIfDatatypeKind.Integer,
        var n when n.EndsWith("-REAL", StringComparison.Ordinal) => ReqIfDatatypeKind.Real,
        var n when n.EndsWith("-STRING", StringComparison.Ordinal) => ReqIfDatatypeKind.String,
        var n when n.EndsWith("-ENUMERATION", StringComparison.Ordinal) => ReqIfDatatypeKind.Enumeration,
        var n when n.EndsWith("-XHTML", StringComparison.Ordinal) => ReqIfDatatypeKind.Xhtml,
        _ => throw new InvalidDataException($"Unknown ReqIF element kind: {localName}"),
    };

    private static ReqIfDatatype ParseDatatype(XElement e)
    {
        var d = new ReqIfDatatype { Kind = KindFromName(e.Name.LocalName) };
        ParseIdentifiable(e, d);
        d.Min = (string?)e.Attribute("MIN");
        d.Max = (string?)e.Attribute("MAX");
        // The nullable casts return null for a missing attribute and throw a FormatException for
        // text that is not a number.
        d.MaxLength = (int?)e.Attribute("MAX-LENGTH");
        d.Accuracy = (int?)e.Attribute("ACCURACY");
        foreach (var ev in e.Element(NS + "SPECIFIED-VALUES")?.Elements(NS + "ENUM-VALUE") ?? Enumerable.Empty<XElement>())
        {
            var v = new ReqIfEnumValue();
            ParseIdentifiable(ev, v);
            var embedded = ev.Element(NS + "PROPERTIES")?.Element(NS + "EMBEDDED-VALUE");
            // Without PROPERTIES/EMBEDDED-VALUE, both Key and OtherContent stay null.
            v.Key = (long?)embedded?.Attribute("KEY");
            v.OtherContent = (string?)embedded?.Attribute("OTHER-CONTENT");
            d.EnumValues.Add(v);
        }
        return d;
    }

    private static ReqIfSpecType ParseSpecType(XElement e)
    {
        var t = new ReqIfSpecType
        {
            Kind = e.Name.LocalName switch
            {
                "SPEC-OBJECT-TYPE" => ReqIfSpecTypeKind.SpecObjectType,
                "SPECIFICATION-TYPE" => ReqIfSpecTypeKind.SpecificationType,
                "SPEC-RELATION-TYPE" => ReqIfSpecTypeKind.SpecRelationType,
                "RELATION-GROUP-TYPE" => ReqIfSpecTypeKind.RelationGroupType,
                _ => throw new InvalidDataException($"Unknown spec type element: {e.Name.LocalName}"),
            },
        };
        ParseIdentifiable(e, t);
        foreach (var a in e.Element(NS + "SPEC-ATTRIBUTES")?.Elements() ?? Enumerable.Empty<XElement>())
        {
            // The bool? cast follows XmlConvert rules ("true", "false", "1", "0"). A missing
            // MULTI-VALUED means single-valued, while IS-EDITABLE keeps null for absent.
            var isMulti = (bool?)a.Attribute("MULTI-VALUED");
            var def = new ReqIfAttributeDefinition
            {
                Kind = KindFromName(a.Name.LocalName),
                IsMultiValued = isMulti ?? false,
                IsEditable = (bool?)a.Attribute("IS-EDITABLE"),
                DatatypeRef = (string?)a.Element(NS + "TYPE")?.Elements().FirstOrDefault() ?? string.Empty,
            };
            ParseIdentifiable(a, def);
            t.Attributes.Add(def);
        }
        return t;
    }

    /// <summary>
    /// Shared by spec objects, relations and specifications. Values are appended to the given list
    /// in document order, and each value's Kind comes from its element name.
    /// </summary>
    private static void ParseValues(XElement parent, List<ReqIfAttributeValue> target)
    {
        foreach (var a in parent.Element(NS + "VALUES")?.Elements() ?? Enumerable.Empty<XElement>())
        {
            var v = new ReqIfAttributeValue
            {
                Kind = KindFromName(a.Name.LocalName),
                DefinitionRef = (string?)a.Element(NS + "DEFINITION")?.Elements().FirstOrDefault() ?? string.Empty,
            };
            switch (v.Kind)
            {
                case ReqIfDatatypeKind.Enumeration:
                    // Enumeration values nest their own VALUES element inside the attribute value;
                    // each ENUM-VALUE-REF text is kept in order.
                    foreach (var r in a.Element(NS + "VALUES")?.Elements(NS + "ENUM-VALUE-REF") ?? Enumerable.Empty<XElement>())
                    {
                        v.EnumValueRefs.Add(r.Value);
                    }
                    break;
                case ReqIfDatatypeKind.Xhtml:
                    v.IsSimplified = (bool?)a.Attribute("IS-SIMPLIFIED");
                    // Only the first child of THE-VALUE, normally an xhtml:div, is deep-copied;
                    // any further children are dropped.
                    var div = a.Element(NS + "THE-VALUE")?.Elements().FirstOrDefault();
                    v.Xhtml = div is null ? null : new XElement(div);
                    break;
                default:
                    // Scalars, dates included, are kept as the raw attribute text with no
                    // conversion for their kind.
                    v.TheValue = (string?)a.Attribute("THE-VALUE");
                    break;
            }
            target.Add(v);
        }
    }

    private static ReqIfSpecObject ParseSpecObject(XElement e)
    {
        var o = new ReqIfSpecObject { TypeRef = (string?)e.Element(NS + "TYPE")?.Elements().FirstOrDefault() ?? string.Empty };
        ParseIdentifiable(e, o);
        ParseValues(e, o.Values);
        return o;
    }

    private static ReqIfRelationGroup ParseRelationGroup(XElement e)
    {
        var g = new ReqIfRelationGroup
        {
            TypeRef = (string?)e.Element(NS + "TYPE")?.Elements().FirstOrDefault() ?? string.Empty,
            SourceSpecificationRef = (string?)e.Element(NS + "SOURCE-SPECIFICATION")?.Elements().FirstOrDefault() ?? string.Empty,
            TargetSpecificationRef = (string?)e.Element(NS + "TARGET-SPECIFICATION")?.Elements().FirstOrDefault() ?? string.Empty,
        };
        ParseIdentifiable(e, g);
        var refs = e.Element(NS + "SPEC-RELATIONS");
        if (refs is not null)
        {
            // Each child of SPEC-RELATIONS contributes its text content as one relation reference,
            // in document order.
            g.SpecRelationRefs.AddRange(refs.Elements().Select(r => (string)r));
        }
        return g;
    }

    private static ReqIfSpecRelation ParseSpecRelation(XElement e)
    {
        var r = new ReqIfSpecRelation
        {
            TypeRef = (string?)e.Element(NS + "TYPE")?.Elements().FirstOrDefault() ?? string.Empty,
            SourceRef = (string?)e.Element(NS + "SOURCE")?.Elements().FirstOrDefault() ?? string.Empty,
            TargetRef = (string?)e.Element(NS + "TARGET")?.Elements().FirstOrDefault() ?? string.Empty,
        };
        ParseIdentifiable(e, r);
        ParseValues(e, r.Values);
        return r;
    }

    /// <summary>
    /// Recurses once per nesting level and keeps the child order. A node without
    /// OBJECT/SPEC-OBJECT-REF gets an empty ObjectRef.
    /// </summary>
    private static ReqIfSpecHierarchy ParseHierarchy(XElement e)
    {
        var h = new ReqIfSpecHierarchy();
        ParseIdentifiable(e, h);
        h.ObjectRef = (string?)e.Element(NS + "OBJECT")?.Element(NS + "SPEC-OBJECT-REF") ?? string.Empty;
        foreach (var c in e.Element(NS + "CHILDREN")?.Elements(NS + "SPEC-HIERARCHY") ?? Enumerable.Empty<XElement>())
        {
            h.Children.Add(ParseHierarchy(c));
        }
        return h;
    }

    private static ReqIfSpecification ParseSpecification(XElement e)
    {
        var s = new ReqIfSpecification { TypeRef = (string?)e.Element(NS + "TYPE")?.Elements().FirstOrDefault() ?? string.Empty };
        ParseIdentifiable(e, s);
        ParseValues(e, s.Values);
        // Only SPEC-HIERARCHY children of CHILDREN become top-level nodes; other elements there
        // are ignored.
        foreach (var c in e.Element(NS + "CHILDREN")?.Elements(NS + "SPEC-HIERARCHY") ?? Enumerable.Empty<XElement>())
        {
            s.Children.Add(ParseHierarchy(c));
        }
        return s;
    }
}
