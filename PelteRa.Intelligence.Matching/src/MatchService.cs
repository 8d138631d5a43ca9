using PelteRa.Intelligence.Core.Model;
using PelteRa.Intelligence.Core.Storage;
using PelteRa.Intelligence.Core.Versioning;

namespace PelteRa.Intelligence.Matching;

/// <summary>Runs <see cref="MatchEngine"/> candidate matching over a project's SOUP inventory against the canonical store.</summary>
public sealed class MatchService
{
    private readonly CanonicalStore m_store;
    private readonly MatchEngine m_engine;

    public MatchService(CanonicalStore store, MatchEngine? engine = null)
    {
        m_store = store;
        m_engine = engine ?? new MatchEngine();
    }

    /// <summary>Candidate links for every component in <paramref name="inventory"/>.</summary>
    public IReadOnlyList<ProductMatchCandidate> MatchProject(IEnumerable<ComponentRef> inventory) =>
        m_engine.MatchAll(inventory, new StoreFindingLookup(m_store));
}
