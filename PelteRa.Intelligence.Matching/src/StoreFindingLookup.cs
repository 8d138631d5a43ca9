/*
 * Adapts a CanonicalStore to IFindingLookup. Index and finding reads pass straight through to the
 * store, while alias lookups are reshaped into a list.
 */
using PelteRa.Intelligence.Core.Model;
using PelteRa.Intelligence.Core.Storage;

namespace PelteRa.Intelligence.Matching;

/// <summary>Bridges the Matching planner to a canonical store's alias/index tables.</summary>
public sealed class StoreFindingLookup : IFindingLookup
{
    private readonly CanonicalStore m_store;

    public StoreFindingLookup(CanonicalStore store)
    {
        m_store = store;
    }

    public IReadOnlyList<string> FindingIdsByIndex(FindingIndexKind kind, string value)
        => m_store.FindingIdsByIndex(kind, value);

    public IReadOnlyList<string> FindingIdsByAlias(string value, AliasType? type = null)
    {
        // Alias resolution yields at most one id, so the result is either an empty list or a
        // one-element array.
        var resolved = m_store.ResolveFindingId(value, type);
        return resolved is null ? Array.Empty<string>() : new[] { resolved };
    }

    public CanonicalFinding? Get(string findingId) => m_store.GetFinding(findingId);
}
