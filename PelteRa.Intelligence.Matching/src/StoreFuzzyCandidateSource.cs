/*
 * Yields one fuzzy candidate for every finding the store can fetch, built from its title, affected
 * technologies and description, by scanning all finding ids.
 */
using PelteRa.Intelligence.Core.Storage;

namespace PelteRa.Intelligence.Matching;

/// <summary>Default fuzzy candidate source backed by a <see cref="CanonicalStore"/> (full scan, no FTS dependency).</summary>
public sealed class StoreFuzzyCandidateSource : IFuzzyCandidateSource
{
    private readonly CanonicalStore m_store;
    public StoreFuzzyCandidateSource(CanonicalStore store) => m_store = store;

    public IEnumerable<FuzzyCandidate> Candidates()
    {
        foreach (var id in m_store.AllFindingIds())
        {
            var f = m_store.GetFinding(id);
            if (f is null)
            {
                continue;
            }
            // When Title is null, the name is the affected technologies joined by spaces.
            var name = f.Title ?? string.Join(" ", f.AffectedTechnologies);
            // A null Title concatenates as empty, so the text becomes a leading space plus the
            // description.
            yield return new FuzzyCandidate(id, name, f.Title + " " + f.CanonicalDescription);
        }
    }
}
