// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.

namespace Utilities.DotNet.Collections;

/// <summary>
/// Turns the untyped item given to the covariant read-only interfaces back into the item type.
/// </summary>
internal static class ItemMatching
{
    /// <summary>
    /// Whether <paramref name="item"/> can be an item of type <typeparamref name="T"/>, and as which value.
    /// </summary>
    internal static bool TryGetItem<T>(object? item, out T value)
    {
        if (item is T typed)
        {
            value = typed;
            return true;
        }

        value = default!;
        return item is null && default(T) is null;
    }
}
