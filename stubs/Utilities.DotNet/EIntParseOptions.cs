// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.

namespace Utilities.DotNet;

/// <summary>
/// Options for reading integer values.
/// </summary>
[Flags]
public enum EIntParseOptions
{
    /// <summary>
    /// Plain integers; a decimal point is accepted when only zeros follow it ("3.0").
    /// </summary>
    Default = 0,

    /// <summary>
    /// No decimal point is accepted.
    /// </summary>
    DisallowDecimals = 1,
}
