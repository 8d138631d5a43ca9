/*
 * Extension helpers that pick the maximum severity from a sequence by comparing enum values, so
 * the enum's numeric order decides which severity is highest. Each one returns null when the input
 * has nothing to compare.
 */
using System.Collections.Generic;

namespace PelteRa.Models.Issues;

public static class IssueSeverityHelper
{
    public static EIssueSeverity? HighestSeverity(this IEnumerable<EIssueSeverity?> severities)
    {
        EIssueSeverity? highest = null;
        foreach (EIssueSeverity? s in severities) {
            // Null entries are ignored, so a sequence of only nulls gives null.
            if (!s.HasValue) {
                continue;
            }
            if ((highest == null) || (s > highest)) {
                highest = s;
            }
        }
        return highest;
    }

    public static EIssueSeverity? HighestSeverity(this IEnumerable<EIssueSeverity> severities)
    {
        EIssueSeverity? highest = null;
        foreach (EIssueSeverity s in severities) {
            if ((highest == null) || (s > highest)) {
                highest = s;
            }
        }
        return highest;
    }

    public static IIssueInfo HighestSeverity(this IEnumerable<IIssueInfo> issues)
    {
        IIssueInfo highest = null;
        foreach (IIssueInfo i in issues) {
            // Strict greater-than keeps the first of equal issues, so of two issues with the same
            // severity the earlier one is returned.
            if ((highest == null) || (i.Severity > highest.Severity)) {
                highest = i;
            }
        }
        return highest;
    }

    /// <summary>
    /// The params form is for listing values directly; no arguments, or only nulls, give null.
    /// </summary>
    public static EIssueSeverity? GetHighestSeverity(params EIssueSeverity?[] severities)
    {
        return severities.HighestSeverity();
    }
}
