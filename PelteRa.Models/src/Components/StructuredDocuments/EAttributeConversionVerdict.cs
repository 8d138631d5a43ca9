namespace PelteRa.Models.Components.StructuredDocuments
{
    /// <summary>
    /// Outcome of converting existing attribute values to a new datatype, from least to most
    /// severe; only Blocked stops the redefinition.
    /// </summary>
    public enum EAttributeConversionVerdict
    {
        /// <summary>
        /// No value held for the old type, or a lossless conversion succeeded.
        /// </summary>
        Clean,

        /// <summary>
        /// A fallback value was applied, or information was lost in conversion. Non-blocking warning,
        /// the user may want to review values afterwards.
        /// </summary>
        Lossy,

        /// <summary>
        /// Conversion applied but left values partially outside the new type's constraints
        /// (e.g. a <tt>STRING</tt> exceeding a new max-length, or an existing rich-text
        /// construct that a plain-text target type cannot hold).
        /// </summary>
        Partial,

        /// <summary>
        /// Existing values contain a construct the target type cannot represent, so the redefinition
        /// is blocked until the user resolves the conflict.
        /// </summary>
        Blocked,
    }
}
