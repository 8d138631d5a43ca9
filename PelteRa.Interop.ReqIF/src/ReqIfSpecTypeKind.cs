namespace PelteRa.Interop.ReqIF;

/// <summary>
/// Represents the ReqIF specification type kinds.
/// </summary>
public enum ReqIfSpecTypeKind
{
    /// <summary>
    /// An unset value defaults to SpecObjectType, the zero member.
    /// </summary>
    SpecObjectType,
    SpecificationType,
    SpecRelationType,
    RelationGroupType
}
