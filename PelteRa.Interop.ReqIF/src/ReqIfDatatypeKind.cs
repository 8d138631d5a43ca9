namespace PelteRa.Interop.ReqIF;

/// <summary>
/// Represents the datatype kind for DATATYPE-DEFINITION elements.
/// </summary>
public enum ReqIfDatatypeKind
{
    /// <summary>
    /// Numeric values follow declaration order, so reordering members changes them.
    /// </summary>
    Boolean,
    Date,
    Integer,
    Real,
    String,
    Enumeration,
    Xhtml
}
