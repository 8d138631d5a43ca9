/*
 * Bundles a summary text, its report lines and three integer counts.
 */
using System.Collections.Generic;

namespace PelteRa.Services.Governance;

public sealed record GovernanceReport(
    string Summary,
    IReadOnlyList<string> Lines,
    int Findings,
    int BaselinesVerified,
    int BaselinesBroken);
