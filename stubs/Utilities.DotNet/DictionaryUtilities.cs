// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.

namespace Utilities.DotNet;

/// <summary>
/// Helpers for dictionaries.
/// </summary>
public static class DictionaryUtilities
{
    /// <summary>
    /// Gets the value stored for <paramref name="key"/>, or the default value (null for classes) when
    /// there is none.
    /// </summary>
    public static TValue? GetValue<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> dictionary, TKey key)
    {
        return dictionary.TryGetValue(key, out TValue? value) ? value : default;
    }
}
