// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.

namespace Utilities.DotNet.Services.Versioning;

/// <summary>
/// Version of a versioned object. The program only names the type, so it has no members here.
/// </summary>
public interface IVersion
{
}
