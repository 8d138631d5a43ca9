// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.

namespace Utilities.DotNet.Services;

/// <summary>
/// Base of a class that provides the global service <typeparamref name="T"/>. Such classes are never
/// registered by hand: <see cref="ServiceProvider.GetGlobalService{T}"/> finds the one class that
/// derives from <c>AutoRegisteredGlobalService&lt;T&gt;</c> among the loaded assemblies and creates
/// its single instance on first use.
/// </summary>
/// <typeparam name="T">Service interface implemented by the deriving class.</typeparam>
public abstract class AutoRegisteredGlobalService<T> : IGlobalService where T : class
{
}
