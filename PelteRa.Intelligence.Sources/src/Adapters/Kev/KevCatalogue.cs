/*
 * Parses the CISA KEV catalogue JSON into its version and release strings plus one CVE candidate
 * per entry. Each candidate is marked as KEV-listed and weaponised, and carries an exploit-intel
 * claim that summarises vendor, product, required action, due date, ransomware use and notes.
 * Entries without a cveID are dropped rather than reported. Malformed JSON throws from
 * JsonDocument.Parse, so a broken catalogue fails as a whole.
 */
using System.Text.Json;

using Alias = PelteRa.Intelligence.Core.Model.Alias;
using AliasType = PelteRa.Intelligence.Core.Model.AliasType;
using CanonicalFinding = PelteRa.Intelligence.Core.Model.CanonicalFinding;
using ClaimKind = PelteRa.Intelligence.Core.Model.ClaimKind;
using ExploitState = PelteRa.Intelligence.Core.Model.ExploitState;
using FindingType = PelteRa.Intelligence.Core.Model.FindingType;
using SourceClaim = PelteRa.Intelligence.Core.Model.SourceClaim;
using SourceConfidence = PelteRa.Intelligence.Core.Model.SourceConfidence;

namespace PelteRa.Intelligence.Sources.Adapters.Kev;

/// <summary>Parsed KEV catalogue: release markers plus one record per exploited CVE.</summary>
public sealed record KevCatalogue(
    string? CatalogVersion,
    string? DateReleased,
    IReadOnlyList<CanonicalFinding> Candidates);

public static class KevParser
{
    public const string SourceId = "kev";

    public static KevCatalogue Parse(byte[] body)
    {
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;

        string? version = GetString(root, "catalogVersion");
        string? released = GetString(root, "dateReleased");

        var candidates = new List<CanonicalFinding>();
        // A missing or non-array vulnerabilities property yields no candidates, while version and
        // release are still returned.
        if (root.TryGetProperty("vulnerabilities", out var vulns) && vulns.ValueKind == JsonValueKind.Array)
        {
            foreach (var entry in vulns.EnumerateArray())
            {
                var candidate = BuildCandidate(entry);
                if (candidate != null)
                {
                    candidates.Add(candidate);
                }
            }
        }

        return new KevCatalogue(version, released, candidates);
    }

    private static CanonicalFinding? BuildCandidate(JsonElement e)
    {
        string? cve = GetString(e, "cveID");
        if (string.IsNullOrWhiteSpace(cve))
        {
            return null;
        }

        // dateAdded is the only entry timestamp read, so it also serves as LastSourceModified.
        DateTimeOffset? added = ParseDate(GetString(e, "dateAdded"));

        var candidate = new CanonicalFinding
        {
            Type = FindingType.Cve,
            PrimaryIdentifier = cve,
            Title = GetString(e, "vulnerabilityName"),
            Kev = true,
            KevAdded = added,
            ExploitState = ExploitState.Weaponised,
            Confidence = SourceConfidence.Authoritative,
            LastSourceModified = added
        };
        candidate.Aliases.Add(new Alias(cve, AliasType.Cve, "CISA", 1.0));

        if (e.TryGetProperty("cwes", out var cwes) && cwes.ValueKind == JsonValueKind.Array)
        {
            foreach (var cwe in cwes.EnumerateArray())
            {
                // Non-string and empty CWE entries are skipped, and a repeated id is added only
                // once.
                if (cwe.ValueKind == JsonValueKind.String && cwe.GetString() is { Length: > 0 } id
                    && !candidate.Cwe.Contains(id))
                {
                    candidate.Cwe.Add(id);
                }
            }
        }

        // Only "Known", compared case-insensitively, counts; any other value or an absent field
        // reads as "Unknown" in the claim text.
        bool ransomware = string.Equals(
            GetString(e, "knownRansomwareCampaignUse"), "Known", StringComparison.OrdinalIgnoreCase);

        // Missing fields render as empty text. Trim binds only to the last interpolated piece,
        // which ends with notes, so empty notes leave no trailing space.
        string value = $"KEV: {GetString(e, "vendorProject")}/{GetString(e, "product")} — {GetString(e, "vulnerabilityName")}. " +
                       $"Required action: {GetString(e, "requiredAction")} (due {GetString(e, "dueDate")}). " +
                       $"Ransomware use: {(ransomware ? "Known" : "Unknown")}. {GetString(e, "notes")}".Trim();

        candidate.SourceClaims.Add(new SourceClaim(SourceId, ClaimKind.ExploitIntel, value));

        return candidate;
    }

    internal static DateTimeOffset? ParseDate(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return null;
        }

        // Only the first ten characters are parsed as yyyy-MM-dd, so a value with a time part
        // after the date still parses. Shorter or malformed strings return null.
        if (DateTime.TryParseExact(s.Trim()[..Math.Min(10, s.Trim().Length)], "yyyy-MM-dd",
                                   System.Globalization.CultureInfo.InvariantCulture,
                                   System.Globalization.DateTimeStyles.None, out var d))
        {
            // The parsed date has no offset and is pinned to midnight UTC.
            return new DateTimeOffset(d, TimeSpan.Zero);
        }

        return null;
    }

    private static string? GetString(JsonElement e, string name)
    {
        // Missing properties and non-string values give null, which the interpolated claim text
        // renders as empty.
        return e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }
}
