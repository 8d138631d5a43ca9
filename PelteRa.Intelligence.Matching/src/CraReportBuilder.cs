/*
 * Turns matched vulnerability findings into draft EU Cyber Resilience Act reports, each holding
 * three deadlines and three pre-filled notification texts. BuildAll keeps only candidates whose
 * finding exists, is actively exploited and has an in-range component version. It removes
 * duplicate finding/component pairs, calls Build for each one, and sorts the drafts. Build works
 * out the deadlines from the awareness time and the chosen track, then renders each text through
 * shared helpers. The class keeps no state, so calls can come in any order.
 */
using System.Text;
using PelteRa.Intelligence.Core.Model;

namespace PelteRa.Intelligence.Matching;

/// <summary>
/// Drafts the EU Cyber Resilience Act vulnerability reports (CRA Article 14) from a canonical
/// finding + the matched component. An active exploitation signal (KEV / weaponised /
/// in the wild) makes a finding notifiable (EPSS alone never does). The three notifications are
/// pre-filled with deadlines anchored on the awareness time and a [TODO] placeholder for the
/// manufacturer's own facts (legal name, contact, member-state availability, actor info).
/// Either the actively-exploited-vulnerability track (24 h / 72 h / final) or the severe-incident
/// track (early + 1-month final). A draft — the manufacturer must confirm and submit.
/// </summary>
public static class CraReportBuilder
{
    /// <summary>
    /// Marks each field that the manufacturer must fill in before submitting.
    /// </summary>
    private const string Todo = "[TODO]";

    /// <summary>True when the vuln is (being) exploited — CRA says this alone (no EPSS/CVSS "high") is notifiable.</summary>
    public static bool IsActivelyExploited(CanonicalFinding finding) =>
        finding.Kev || finding.ExploitState is ExploitState.Weaponised or ExploitState.Active;

    /// <summary>True when a finding is a reportable CRA vulnerability for this component.</summary>
    public static bool IsReportable(CanonicalFinding finding, ProductMatchCandidate candidate) =>
        IsActivelyExploited(finding) && candidate.VersionResult == VersionCompare.InRange;

    /// <summary>
    /// The 24 h and 72 h deadlines are always fixed and never pending. On the severe-incident track
    /// the final report falls one month after the 72 h point, and AddMonths clamps to the last
    /// valid day of a shorter month. On the exploited-vulnerability track it falls 14 days after
    /// the fix, so a fix at T+5 days gives T+19 days. With no fix date, the final deadline has a
    /// null time and Pending set to true.
    /// </summary>
    public static CraReportDraft Build(
        CanonicalFinding finding,
        ProductMatchCandidate candidate,
        string productName,
        DateTimeOffset awarenessUtc,
        DateTimeOffset? fixAvailableUtc = null,
        CraTrack track = CraTrack.ActivelyExploitedVulnerability)
    {
        // Both tracks share these offsets; the track changes only the article headings and wording
        // in the texts.
        var early = new CraDeadline("Early warning (24 h)", awarenessUtc.AddHours(24), Pending: false);
        var full  = new CraDeadline("Notification (72 h)", awarenessUtc.AddHours(72), Pending: false);
        CraDeadline final = track == CraTrack.SevereIncident
            ? new CraDeadline("Final report (1 month after notification)", awarenessUtc.AddHours(72).AddMonths(1), false)
            : fixAvailableUtc is { } fix
                ? new CraDeadline("Final report (14 days after fix)", fix.AddDays(14), false)
                : new CraDeadline("Final report (14 days after fix)", null, true);

        // These are computed once so that the draft's fields and all three texts show the same
        // affected-versions and trigger strings.
        var affected = DescribeAffected(finding);
        var trigger  = TriggerReason(finding);
        return new CraReportDraft(
            FindingId: finding.FindingId, PrimaryId: finding.PrimaryIdentifier,
            ComponentId: candidate.ComponentId, Track: track, ProductName: productName,
            Title: FindingDisplay.DisplayTitle(finding), Cvss: finding.CvssWorst, Kev: finding.Kev,
            ExploitState: finding.ExploitState.ToString(), AffectedVersions: affected, TriggerReason: trigger,
            AwarenessUtc: awarenessUtc, FixAvailableUtc: fixAvailableUtc,
            EarlyWarning: early, Notification: full, FinalReport: final,
            EarlyWarningText: EarlyWarningText(finding, candidate, productName, awarenessUtc, trigger, track),
            NotificationText: NotificationText(finding, candidate, productName, affected, track),
            FinalReportText: FinalReportText(finding, candidate, productName, affected, fixAvailableUtc, track));
    }

    public static IReadOnlyList<CraReportDraft> BuildAll(
        IEnumerable<ProductMatchCandidate> candidates,
        IReadOnlyDictionary<string, CanonicalFinding> findingsById,
        string productName,
        DateTimeOffset awarenessUtc)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        return candidates
            .Where(c => findingsById.TryGetValue(c.FindingId, out var f) && IsReportable(f, c)
                        && seen.Add(c.FindingId + "\u0001" + c.ComponentId))
            .Select(c => Build(findingsById[c.FindingId], c, productName, awarenessUtc))
            .OrderByDescending(d => d.Kev).ThenByDescending(d => d.Cvss ?? 0)
            .ToList();
    }

    /// <summary>Why this is an actively-exploited signal (KEV and/or an exploitation state), for the report.</summary>
    private static string TriggerReason(CanonicalFinding f)
    {
        // Each signal that is present adds one clause. For example, KEV plus Weaponised gives
        // "listed in CISA KEV (known exploited); exploitation weaponised".
        var parts = new List<string>();
        if (f.Kev) parts.Add("listed in CISA KEV (known exploited)");
        if (f.ExploitState is ExploitState.Weaponised or ExploitState.Active)
            parts.Add("exploitation " + f.ExploitState.ToString().ToLowerInvariant());
        // This generic phrase covers callers that reach the method without KEV or a matching
        // exploit state.
        return parts.Count > 0 ? string.Join("; ", parts) : "actively exploited";
    }

    /// <summary>
    /// Uses the primary identifier, or the FindingId if that is null. The display title is appended
    /// after an em dash only when it is not blank.
    /// </summary>
    private static string Identify(CanonicalFinding f) =>
        $"{f.PrimaryIdentifier ?? f.FindingId}" +
        (string.IsNullOrWhiteSpace(FindingDisplay.DisplayTitle(f)) ? "" : $" — {FindingDisplay.DisplayTitle(f)}");

    /// <summary>
    /// Picks the most specific source available: the explicit version expression, then a count of
    /// ranges (for example "3 affected range(s) — see advisory X"), then just the advisory pointer.
    /// </summary>
    private static string DescribeAffected(CanonicalFinding f) =>
        !string.IsNullOrWhiteSpace(f.AffectedVersionExpr)
            ? f.AffectedVersionExpr!
            : f.AffectedRanges.Count > 0
                ? $"{f.AffectedRanges.Count} affected range(s) — see advisory {f.PrimaryIdentifier ?? f.FindingId}"
                : "see advisory " + (f.PrimaryIdentifier ?? f.FindingId);

    /// <summary>
    /// A severe incident gets the 14(2) heading and a generic nature line without the identifier or
    /// trigger. TrimEnd removes the newline left by the last AppendLine.
    /// </summary>
    private static string EarlyWarningText(CanonicalFinding f, ProductMatchCandidate c, string product,
        DateTimeOffset awareness, string trigger, CraTrack track) =>
        new StringBuilder()
        .AppendLine(track == CraTrack.SevereIncident
            ? "CRA Article 14(2)(a) — Early warning notification (within 24 hours of awareness)"
            : "CRA Article 14(1)(a) — Early warning notification (within 24 hours of awareness)")
        .AppendLine()
        .AppendLine($"Manufacturer: {Todo} legal name / contact")
        .AppendLine($"Product with digital elements: {product}  (affected component: {c.ComponentId})")
        .AppendLine($"Date/time of awareness (UTC): {awareness:u}")
        .AppendLine(track == CraTrack.SevereIncident
            ? "Nature: severe incident having an impact on the security of the product."
            : $"Nature: actively exploited vulnerability {f.PrimaryIdentifier ?? f.FindingId} ({trigger}).")
        .AppendLine($"Member States where the product is made available: {Todo}")
        .AppendLine($"Suspected unlawful or malicious act: {Todo} yes / no / unknown")
        .AppendLine()
        .AppendLine("This is a preliminary early warning; a full notification will follow within 72 hours.")
        .ToString().TrimEnd();

    /// <summary>
    /// The CWE line uses Append with an explicit newline, so nothing at all is written when the
    /// list is empty. EPSS is shown with up to three decimals, so 0.12345 appears as "0.123". A
    /// blank remediation falls back to the placeholder.
    /// </summary>
    private static string NotificationText(CanonicalFinding f, ProductMatchCandidate c, string product, string affected, CraTrack track) =>
        new StringBuilder()
        .AppendLine(track == CraTrack.SevereIncident
            ? "CRA Article 14(2)(b) — Incident notification (within 72 hours of awareness)"
            : "CRA Article 14(1)(b) — Vulnerability notification (within 72 hours of awareness)")
        .AppendLine()
        .AppendLine($"Manufacturer: {Todo} legal name / contact")
        .AppendLine($"Product with digital elements: {product}  (affected component: {c.ComponentId})")
        .AppendLine($"Vulnerability: {Identify(f)}")
        .AppendLine($"Severity: CVSS {f.CvssWorst?.ToString() ?? "n/a"}   EPSS {f.EpssScore?.ToString("0.###") ?? "n/a"}   KEV: {(f.Kev ? "yes" : "no")}   Exploitation: {f.ExploitState}")
        .Append(f.Cwe.Count > 0 ? $"Weakness (CWE): {string.Join(", ", f.Cwe)}{Environment.NewLine}" : "")
        .AppendLine($"Affected versions: {affected}")
        .AppendLine()
        .AppendLine("Description:")
        .AppendLine(Summarise(f.CanonicalDescription, 1200))
        .AppendLine()
        .AppendLine($"Corrective or mitigating measures taken or planned: {(string.IsNullOrWhiteSpace(f.KnownRemediation) ? Todo : f.KnownRemediation)}")
        .AppendLine("Status of exploitation and, where available, threat-actor information: [TODO]")
        .ToString().TrimEnd();

    /// <summary>
    /// The fix time prints in the universal "u" format, or as the placeholder when no fix date is
    /// known. The description limit here is 1600 characters rather than 1200.
    /// </summary>
    private static string FinalReportText(CanonicalFinding f, ProductMatchCandidate c, string product, string affected, DateTimeOffset? fix, CraTrack track) =>
        new StringBuilder()
        .AppendLine(track == CraTrack.SevereIncident
            ? "CRA Article 14(2)(c) — Final report (within one month of the incident notification)"
            : "CRA Article 14(1)(c) — Final report (within 14 days of a corrective/mitigating measure being available)")
        .AppendLine()
        .AppendLine($"Manufacturer: {Todo} legal name / contact")
        .AppendLine($"Product with digital elements: {product}  (affected component: {c.ComponentId})")
        .AppendLine($"Vulnerability: {Identify(f)}")
        .AppendLine($"Affected versions: {affected}")
        .AppendLine()
        .AppendLine("Root cause / description of the vulnerability:")
        .AppendLine(Summarise(f.CanonicalDescription, 1600))
        .AppendLine()
        .AppendLine($"Severity and impact assessment: CVSS {f.CvssWorst?.ToString() ?? "n/a"}; {Todo} product-specific impact")
        .AppendLine($"Corrective/mitigating measures applied: {(string.IsNullOrWhiteSpace(f.KnownRemediation) ? Todo : f.KnownRemediation)}")
        .AppendLine($"Corrective measure available since: {(fix?.ToString("u") ?? Todo)}")
        .AppendLine("Where applicable, information on the malicious actor: [TODO]")
        .ToString().TrimEnd();

    /// <summary>
    /// A null or blank input becomes a placeholder line. Otherwise the text is trimmed and cut at
    /// max characters, then " …" is appended, so the result can reach max + 2 characters. For
    /// example, 1300 characters with max 1200 gives the first 1200 plus " …".
    /// </summary>
    private static string Summarise(string? text, int max)
    {
        if (string.IsNullOrWhiteSpace(text)) return "[TODO] description";
        var s = text.Trim();
        return s.Length <= max ? s : s[..max] + " …";
    }
}
