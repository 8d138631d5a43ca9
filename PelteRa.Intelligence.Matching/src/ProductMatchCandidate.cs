/*
 * Holds the result of matching one component to one finding, alongside two enums for CRA reporting
 * stage and track.
 */
using System;
using System.Collections.Generic;
using PelteRa.Intelligence.Core.Model;

namespace PelteRa.Intelligence.Matching
{
    public sealed record ProductMatchCandidate
    {
        public string FindingId { get; init; } = string.Empty;
        public string ComponentId { get; init; } = string.Empty;
        public MatchMethod Method { get; init; }
        /// <summary>
        /// Defaults to an empty array, so the list is not null unless a creator sets it to null.
        /// </summary>
        public IReadOnlyList<string> MatchedIdentifiers { get; init; } = Array.Empty<string>();
        public VersionCompare VersionResult { get; init; }
        public double Confidence { get; init; }
        public string Rationale { get; init; } = string.Empty;
        public bool Ambiguous { get; init; }
        /// <summary>
        /// Starts as "new" unless the creator sets another review status.
        /// </summary>
        public string ReviewStatus { get; init; } = "new";
    }

    public enum CraStage { Draft, EarlyWarningSubmitted, NotificationSubmitted, FinalReportSubmitted }
    public enum CraTrack { ActivelyExploitedVulnerability, SevereIncident }
}
