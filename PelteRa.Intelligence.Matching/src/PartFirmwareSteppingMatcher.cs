using PelteRa.Intelligence.Core.Indexing;
using PelteRa.Intelligence.Core.Model;
using PelteRa.Intelligence.Core.Versioning;

namespace PelteRa.Intelligence.Matching;

/// <summary>Links a component to findings by hardware/firmware identifiers — part number, firmware id, or silicon stepping — typical for firmware/ASIC/microarchitecture findings.</summary>
public sealed class PartFirmwareSteppingMatcher : IComponentMatcher
{
    public MatchMethod Method => MatchMethod.VendorPartFirmwareStepping;

    public IEnumerable<ProductMatchCandidate> Match(ComponentRef c, IFindingLookup lookup, VersionSchemeRegistry versions)
    {
        foreach (var candidate in ByIndex(c, lookup, FindingIndexKind.Hardware, c.PartNumber, "part number"))
        {
            yield return candidate;
        }
        // Firmware ids are looked up in the Hardware index, the same index as part numbers. A finding
        // hit by both produces two candidates, and the engine keeps one.
        foreach (var candidate in ByIndex(c, lookup, FindingIndexKind.Hardware, c.FirmwareId, "firmware id"))
        {
            yield return candidate;
        }
        foreach (var candidate in ByIndex(c, lookup, FindingIndexKind.Stepping, c.SiliconStepping, "silicon stepping"))
        {
            yield return candidate;
        }
    }

    private IEnumerable<ProductMatchCandidate> ByIndex(ComponentRef c, IFindingLookup lookup, FindingIndexKind kind, string? value, string label)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            yield break;
        }
        foreach (var findingId in lookup.FindingIdsByIndex(kind, value))
        {
            // Ids from the index whose finding cannot be loaded are skipped, so no link points at
            // a missing record.
            if (lookup.Get(findingId) is null)
            {
                continue;
            }
            // The version is assumed to be in range without checking. These identifiers already
            // name the affected hardware, so the link gets the full 0.85 confidence.
            yield return MatchScoring.Candidate(c, findingId, Method, new[] { value },
                VersionCompare.InRange, $"{label} '{value}' matched a hardware/errata finding.");
        }
    }
}
