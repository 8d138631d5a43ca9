/*
 * Links a component to findings that carry a vendor alias equal to its supplier id. Each fetched
 * finding yields a candidate with version Unknown, so it is always Ambiguous and scored at the
 * reduced SupplierAlias confidence. The version registry is not used.
 */
using PelteRa.Intelligence.Core.Model;
using PelteRa.Intelligence.Core.Versioning;

namespace PelteRa.Intelligence.Matching;

/// <summary>Links a component to findings via a vendor/supplier advisory alias matching its supplier id (version applicability needs review).</summary>
public sealed class SupplierMatcher : IComponentMatcher
{
    public MatchMethod Method => MatchMethod.SupplierAlias;

    public IEnumerable<ProductMatchCandidate> Match(ComponentRef c, IFindingLookup lookup, VersionSchemeRegistry versions)
    {
        // A blank or whitespace supplier id yields nothing, so an empty value never matches
        // aliases.
        if (string.IsNullOrWhiteSpace(c.SupplierId))
        {
            yield break;
        }
        // Ids whose finding can't be fetched are skipped.
        foreach (var findingId in lookup.FindingIdsByAlias(c.SupplierId, AliasType.Vendor))
        {
            if (lookup.Get(findingId) is null)
            {
                continue;
            }
            yield return MatchScoring.Candidate(c, findingId, Method, new[] { c.SupplierId },
                VersionCompare.Unknown, $"Supplier id '{c.SupplierId}' matched a vendor advisory; version applicability needs review.");
        }
    }
}
