namespace PelteRa.Assessment.Core.StructuredDocuments;

/// <summary>
/// One item (structure document requirement) with its attribute values.
/// </summary>
public sealed record StrDocItem(
    string Id,
    string Type,
    IReadOnlyList<StrDocAttribute> Attributes)
{
    /// <summary>
    /// Names are compared ordinally and case-sensitively; if a name appears more than once, the
    /// first match wins.
    /// </summary>
    public StrDocAttribute? Attribute(string name)
        => Attributes.FirstOrDefault(a => a.Name == name);

    public string? Value(string name) => Attribute(name)?.Value;

    /// <summary>Attribute names the item carries, in document order.</summary>
    public IEnumerable<string> AttributeNames => Attributes.Select(a => a.Name);
}

public sealed record StrDocAttribute(string Name, string Type, string Value);

/// <summary>
/// Semantic snapshot of a structure document baseline: its items with their attribute values.
/// </summary>
public sealed record StrDocSnapshot(
    string DocumentId,
    IReadOnlyList<StrDocItem> Items)
{
    /// <summary>
    /// A linear scan; on a duplicate Id the first item is returned, and null if there is no match.
    /// </summary>
    public StrDocItem? ById(string id) => Items.FirstOrDefault(i => i.Id == id);
}
