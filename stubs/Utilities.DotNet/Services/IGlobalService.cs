// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.

namespace Utilities.DotNet.Services;

/// <summary>
/// Marks a service that the program obtains through <see cref="ServiceProvider.GetGlobalService{T}"/>.
/// </summary>
public interface IGlobalService
{
}
