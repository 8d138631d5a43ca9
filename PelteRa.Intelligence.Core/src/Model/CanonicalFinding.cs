namespace PelteRa.Intelligence.Core.Model;

/// <summary>
/// The merged, source-independent record. See docs/engine/07-canonicalisation.md
/// for the field contract.
///
/// <para>Scores in this contract are <c>double?</c> rather than <c>decimal</c>:
/// CVSS/EPSS are inherently imprecise. Dates are UTC.
/// Confidence uses <see cref="SourceConfidence"/>.</para>
/// </summary>
public sealed class CanonicalFinding
{
    /// <summary>
    /// Defaults to empty; SsvPool sets it to the SSV identifier, which stays the key even after a
    /// CVE becomes PrimaryIdentifier.
    /// </summary>
    public string FindingId { get; set; } = string.Empty;
    public FindingType Type { get; set; }
    public string? PrimaryIdentifier { get; set; }
    /// <summary>
    /// Get-only lists are mutated in place, which LinkCve relies on when it adds or clears aliases.
    /// </summary>
    public List<Alias> Aliases { get; } = new();

    public string? Title { get; set; }
    public string? CanonicalDescription { get; set; }

    public List<string> Cwe { get; } = new();
    public List<string> AffectedTechnologies { get; } = new();
    public List<string> Cpe { get; } = new();
    public List<string> Purls { get; } = new();
    public List<string> HardwareIds { get; } = new();
    public List<string> SiliconSteppings { get; } = new();

    public string? AffectedVersionExpr { get; set; }
    public List<AffectedRange> AffectedRanges { get; } = new();

    public DateTimeOffset? Published { get; set; }
    public DateTimeOffset? LastSourceModified { get; set; }
    public FindingState State { get; set; }

    public double? CvssWorst { get; set; }

    public double? EpssScore { get; set; }
    public double? EpssPercentile { get; set; }

    public bool Kev { get; set; }
    public DateTimeOffset? KevAdded { get; set; }

    public ExploitState ExploitState { get; set; }
    public bool KnownPoc { get; set; }
    public string? KnownRemediation { get; set; }

    /// <summary>
    /// Medium by default, matching what SsvPool assigns to new potential findings.
    /// </summary>
    public SourceConfidence Confidence { get; set; } = SourceConfidence.Medium;

    /// <summary>
    /// Populated for Vulnerability Pool (potential) findings
    /// (docs/intelligence/15-vulnerability-pool.md).
    /// </summary>
    public PotentialInfo? Potential { get; set; }

    public DateTimeOffset? FirstRetrieved { get; set; }
    public DateTimeOffset? LastRefreshed { get; set; }
    public DateTimeOffset? NextReview { get; set; }
    /// <summary>
    /// Taken from the store's counter before each upsert in SsvPool, so later writes carry larger
    /// values.
    /// </summary>
    public long CacheVersion { get; set; }

    public List<SourceClaim> SourceClaims { get; } = new();
}
