/*
 * Declares the matcher contract: each matcher turns one ComponentRef into ProductMatchCandidate
 * items, using an IFindingLookup to find finding IDs by index or alias and load findings, plus a
 * VersionSchemeRegistry for versions.
 */
using System.Collections.Generic;
using PelteRa.Intelligence.Core.Model;
using PelteRa.Intelligence.Core.Versioning;

namespace PelteRa.Intelligence.Matching
{
    public interface IFindingLookup
    {
        IReadOnlyList<string> FindingIdsByIndex(FindingIndexKind kind, string value);
        IReadOnlyList<string> FindingIdsByAlias(string value, AliasType? type = null);
        CanonicalFinding Get(string findingId);
    }

    public interface IComponentMatcher
    {
        MatchMethod Method { get; }
        IEnumerable<ProductMatchCandidate> Match(
            ComponentRef component, IFindingLookup lookup, VersionSchemeRegistry versions);
    }
}
