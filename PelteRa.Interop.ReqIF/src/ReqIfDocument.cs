namespace PelteRa.Interop.ReqIF;

using System.Xml.Linq;

/// <summary>A ReqIF entity: identified, optionally long-named and described.</summary>
public abstract class ReqIfIdentifiable
{
    public string Identifier { get; set; } = string.Empty;
    public string? LongName { get; set; }
    public string? Desc { get; set; }
    public DateTime LastChange { get; set; } = DateTime.UtcNow;

    /// <summary>Identifier of another entity, e.g. an external ReqIF or tool ID.</summary>
    public string? AlternativeId { get; set; }
}

/// <summary>Document header (REQ-IF-HEADER): tool, version, title, repository ID.</summary>
public sealed class ReqIfHeader : ReqIfIdentifiable
{
    public string? Comment { get; set; }
    public DateTime CreationTime { get; set; } = DateTime.UtcNow;
    public string ReqIfToolId { get; set; } = "PelteRa";
    public string ReqIfVersion { get; set; } = "1.0";
    public string SourceToolId { get; set; } = "PelteRa";
    public string? Title { get; set; }
    public string? RepositoryId { get; set; }
}

public sealed class ReqIfDatatype : ReqIfIdentifiable
{
    /// <summary>String / Boolean / Integer / Real / Date / Enumeration / Xhtml.</summary>
    public ReqIfDatatypeKind Kind { get; set; }

    public string? Min { get; set; }
    public string? Max { get; set; }
    public int? MaxLength { get; set; }
    public int? Accuracy { get; set; }

    /// <summary>Permitted values; only populated for Kind == Enumeration.</summary>
    public List<ReqIfEnumValue> EnumValues { get; } = new();
}

public sealed class ReqIfEnumValue : ReqIfIdentifiable
{
    public long? Key { get; set; }
    public string? OtherContent { get; set; }
}

/// <summary>Attribute slot declared by a spec type (SPEC-ATTRIBUTES child).</summary>
public sealed class ReqIfAttributeDefinition : ReqIfIdentifiable
{
    public ReqIfDatatypeKind Kind { get; set; }

    /// <summary>IDENTIFIER of the referenced Datatype.</summary>
    public string DatatypeRef { get; set; } = string.Empty;

    public bool IsMultiValued { get; set; }

    /// <summary>Absent in older ReqIF profiles; null when not present.</summary>
    public bool? IsEditable { get; set; }
}

public sealed class ReqIfSpecType : ReqIfIdentifiable
{
    public ReqIfSpecTypeKind Kind { get; set; }
    public List<ReqIfAttributeDefinition> Attributes { get; } = new();
}

/// <summary>One value of a typed slot (ATTRIBUTE-VALUE-STRING/ENUMERATION/XHTML/...).</summary>
public sealed class ReqIfAttributeValue
{
    public ReqIfDatatypeKind Kind { get; set; }

    /// <summary>IDENTIFIER of the AttributeDefinition* this value belongs to.</summary>
    public string DefinitionRef { get; set; } = string.Empty;

    /// <summary>Scalar value (ATTRIBUTE-VALUE-STRING/-INTEGER/-REAL/-BOOLEAN/-DATE).</summary>
    public string? TheValue { get; set; }

    /// <summary>Permitted-value references (ATTRIBUTE-VALUE-ENUMERATION only).</summary>
    public List<string> EnumValueRefs { get; } = new();

    /// <summary>Raw &lt;xhtml:div&gt; payload and IS-SIMPLIFIED flag (ATTRIBUTE-VALUE-XHTML only).</summary>
    public XElement? Xhtml { get; set; }

    public bool? IsSimplified { get; set; }
}

public sealed class ReqIfSpecObject : ReqIfIdentifiable
{
    public string TypeRef { get; set; } = string.Empty;
    public List<ReqIfAttributeValue> Values { get; } = new();
}

public sealed class ReqIfSpecRelation : ReqIfIdentifiable
{
    public string TypeRef { get; set; } = string.Empty;
    public string SourceRef { get; set; } = string.Empty;
    public string TargetRef { get; set; } = string.Empty;

    /// <summary>Relation-type attribute values (definition-based, same shape as SPEC-OBJECT).</summary>
    public List<ReqIfAttributeValue> Values { get; } = new();
}

public sealed class ReqIfRelationGroup : ReqIfIdentifiable
{
    public string TypeRef { get; set; } = string.Empty;
    public string SourceSpecificationRef { get; set; } = string.Empty;
    public string TargetSpecificationRef { get; set; } = string.Empty;
    public List<string> SpecRelationRefs { get; } = new();
}

/// <summary>
/// One SPEC-HIERARCHY node: 1:1 reference to a SPEC-OBJECT (OBJECT/SPEC-OBJECT-REF)
/// plus ordered child nodes (CHILDREN/SPEC-HIERARCHY).
/// </summary>
public sealed class ReqIfSpecHierarchy : ReqIfIdentifiable
{
    public string ObjectRef { get; set; } = string.Empty;
    public List<ReqIfSpecHierarchy> Children { get; } = new();
}

public sealed class ReqIfSpecification : ReqIfIdentifiable
{
    public string TypeRef { get; set; } = string.Empty;

    /// <summary>SPECIFICATION-level attribute values (e.g. "Title"); definition-based.</summary>
    public List<ReqIfAttributeValue> Values { get; } = new();

    public List<ReqIfSpecHierarchy> Children { get; } = new();
}

/// <summary>
/// Profile-independent object graph of a ReqIF (ISO/IEC 17369:2014) exchange document.
/// Cross-references are plain IDENTIFIER strings rather than object references, so
/// the model contains no reference cycles; navigation is done via ID -> entity lookups.
/// </summary>
public sealed class ReqIfDocument
{
    public ReqIfHeader Header { get; set; } = new();

    public List<ReqIfDatatype> Datatypes { get; } = new();
    public List<ReqIfSpecType> SpecTypes { get; } = new();
    public List<ReqIfSpecObject> SpecObjects { get; } = new();
    public List<ReqIfSpecRelation> SpecRelations { get; } = new();
    public List<ReqIfSpecification> Specifications { get; } = new();
    public List<ReqIfRelationGroup> RelationGroups { get; } = new();

    /// <summary>Verbatim copies of TOOL-EXTENSIONS child elements (profile extensions, e.g. PelteRa marker).</summary>
    public List<XElement> ToolExtensionsRaw { get; } = new();

    /// <summary>Embedded resources from the .reqifz container (file name -> content). Empty for plain .reqif files.</summary>
    public Dictionary<string, byte[]> EmbeddedFiles { get; } = new(StringComparer.OrdinalIgnoreCase);
}
