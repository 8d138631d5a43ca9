/*
 * Turns one JSON page of GitHub advisory records into SyncItems that carry each record's raw bytes
 * plus a CanonicalFinding candidate, and collects dead letters for records that fail. Each record
 * is hashed from its own text so that claims point back to those exact bytes. BuildCandidate fills
 * identity, dates and state, then ReadCwes, ReadCvss and ReadVulnerabilities add CWE ids, the CVSS
 * claim, purls and version ranges. Parse also tracks the newest updated_at among successful
 * records, which the caller uses as the sync watermark. ParseRange maps GitHub comparator strings
 * onto introduced, fixed and last-affected bounds.
 */
using System.Text;
using System.Text.Json;

using AffectedRange = PelteRa.Intelligence.Core.Model.AffectedRange;
using Alias = PelteRa.Intelligence.Core.Model.Alias;
using AliasType = PelteRa.Intelligence.Core.Model.AliasType;
using CanonicalFinding = PelteRa.Intelligence.Core.Model.CanonicalFinding;
using ClaimKind = PelteRa.Intelligence.Core.Model.ClaimKind;
using FindingState = PelteRa.Intelligence.Core.Model.FindingState;
using FindingType = PelteRa.Intelligence.Core.Model.FindingType;
using RawBlobStore = PelteRa.Intelligence.Core.Storage.RawBlobStore;
using SourceClaim = PelteRa.Intelligence.Core.Model.SourceClaim;
using SourceConfidence = PelteRa.Intelligence.Core.Model.SourceConfidence;

namespace PelteRa.Intelligence.Sources.Adapters.GitHub;

/// <summary>A parsed page of the advisory list.</summary>
public sealed record GhsaBatch(
    IReadOnlyList<SyncItem> Items,
    IReadOnlyList<DeadLetter> DeadLetters,
    DateTimeOffset? MaxModified);

public static class GhsaParser
{
    public static GhsaBatch Parse(byte[] body, string sourceId, DateTimeOffset retrievedUtc)
    {
        // Malformed JSON throws here, outside the per-record try, so a broken page fails the whole
        // call instead of yielding dead letters.
        using var doc = JsonDocument.Parse(body);

        // The endpoint returns an array; tolerate a single object as well.
        IEnumerable<JsonElement> records = doc.RootElement.ValueKind == JsonValueKind.Array
            ? doc.RootElement.EnumerateArray()
            : new[] { doc.RootElement };

        var items = new List<SyncItem>();
        var deadLetters = new List<DeadLetter>();
        DateTimeOffset? max = null;

        foreach (var rec in records)
        {
            // Placeholder key used when ghsa_id is missing or not a string, so the dead letter
            // still has an identifier.
            string ghsa = "(unknown)";
            try
            {
                ghsa = GetString(rec, "ghsa_id") ?? throw new FormatException("advisory has no ghsa_id");
                // The bytes are the record's own JSON text, not the whole page, so each item and
                // its hash stand alone.
                var raw = Encoding.UTF8.GetBytes(rec.GetRawText());
                string hash = RawBlobStore.HashOf(raw);
                var candidate = BuildCandidate(rec, ghsa, sourceId, hash, retrievedUtc);

                // Only records that built successfully move the maximum; dead-lettered records
                // never affect the watermark.
                if (candidate.LastSourceModified is { } m && (max is null || m > max))
                {
                    max = m;
                }

                items.Add(new SyncItem(ghsa, raw, "application/json", candidate.LastSourceModified, candidate));
            }
            catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException)
            {
                deadLetters.Add(new DeadLetter(sourceId, ghsa, ex.Message, Encoding.UTF8.GetBytes(rec.GetRawText())));
            }
        }

        return new GhsaBatch(items, deadLetters, max);
    }

    private static CanonicalFinding BuildCandidate(JsonElement rec, string ghsaId, string sourceId,
                                                   string hash, DateTimeOffset retrievedUtc)
    {
        string? cveId = GetString(rec, "cve_id");
        // A CVE id, when present, becomes the primary identifier and the type; GHSA-only
        // advisories keep their GHSA id.
        string primary = cveId ?? ghsaId;

        var f = new CanonicalFinding
        {
            Type = cveId != null ? FindingType.Cve : FindingType.Ghsa,
            PrimaryIdentifier = primary,
            Title = GetString(rec, "summary"),
            CanonicalDescription = GetString(rec, "description") ?? GetString(rec, "summary"),
            Published = ParseDate(GetString(rec, "published_at")),
            LastSourceModified = ParseDate(GetString(rec, "updated_at")),
            State = GetString(rec, "withdrawn_at") is { Length: > 0 } ? FindingState.Rejected : FindingState.Active,
            Confidence = SourceConfidence.High
        };

        // The GHSA alias is always added; the CVE alias is added only when cve_id is non-empty.
        f.Aliases.Add(new Alias(ghsaId, AliasType.Ghsa, "GitHub", 1.0));
        if (cveId is { Length: > 0 })
        {
            f.Aliases.Add(new Alias(cveId, AliasType.Cve, "GitHub", 1.0));
        }

        // The description claim falls back to the summary and is skipped when both are blank.
        if (!string.IsNullOrWhiteSpace(f.CanonicalDescription))
        {
            f.SourceClaims.Add(new SourceClaim(sourceId, ClaimKind.Description, f.CanonicalDescription!,
                CvssVector: null, CvssScore: null, AffectedExpr: null, Remediation: null, RawObjectHash: hash,
                RetrievedUtc: retrievedUtc));
        }

        ReadCwes(rec, f);
        ReadCvss(rec, f, sourceId, hash, retrievedUtc);
        ReadVulnerabilities(rec, f);

        return f;
    }

    private static void ReadCwes(JsonElement rec, CanonicalFinding f)
    {
        if (!rec.TryGetProperty("cwes", out var cwes) || cwes.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        foreach (var c in cwes.EnumerateArray())
        {
            string? id = GetString(c, "cwe_id");
            // Empty ids are dropped, and an id repeated within one record is added only once.
            if (id is { Length: > 0 } && !f.Cwe.Contains(id))
            {
                f.Cwe.Add(id);
            }
        }
    }

    private static void ReadCvss(JsonElement rec, CanonicalFinding f, string sourceId, string hash,
                                 DateTimeOffset retrievedUtc)
    {
        if (!rec.TryGetProperty("cvss", out var cvss) || cvss.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        // The score must be a JSON number; a string or null score is treated as absent.
        double? score = cvss.TryGetProperty("score", out var s) && s.ValueKind == JsonValueKind.Number
            ? s.GetDouble()
            : null;
        string? vector = GetString(cvss, "vector_string");

        // Without a score no CVSS claim is made, even when a vector string exists. With one, the
        // score is written straight into CvssWorst.
        if (score is { } value)
        {
            f.CvssWorst = value;
            f.SourceClaims.Add(new SourceClaim(sourceId, ClaimKind.Cvss, null, vector, value, null, null,
                hash, retrievedUtc));
        }
    }

    private static void ReadVulnerabilities(JsonElement rec, CanonicalFinding f)
    {
        if (!rec.TryGetProperty("vulnerabilities", out var vulns) || vulns.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        foreach (var v in vulns.EnumerateArray())
        {
            if (!v.TryGetProperty("package", out var pkg))
            {
                continue;
            }

            string? ecosystem = GetString(pkg, "ecosystem");
            string? name = GetString(pkg, "name");
            // Entries missing the package object, ecosystem or name contribute nothing.
            if (ecosystem == null || name == null)
            {
                continue;
            }

            // Example: ecosystem "pip" with name "requests" gives "pkg:pypi/requests"; the name is
            // used exactly as GitHub sends it.
            string purl = "pkg:" + PurlType(ecosystem) + "/" + name;
            if (!f.Purls.Contains(purl))
            {
                f.Purls.Add(purl);
            }

            // Uses GitHub's own ecosystem spelling, unlike the purl, which uses the mapped type.
            string tech = ecosystem + "/" + name;
            if (!f.AffectedTechnologies.Contains(tech))
            {
                f.AffectedTechnologies.Add(tech);
            }

            string scheme = EcosystemSchemeMap.For(ecosystem);
            // Falls back to the full purl string when PurlBase yields null.
            string packageKey = Core.Indexing.IdentifierKeys.PurlBase(purl) ?? purl;

            string? firstPatched = ReadFirstPatched(v);
            ParseRange(GetString(v, "vulnerable_version_range"), firstPatched,
                       out string? intro, out string? fixedV, out string? lastAffected);

            // A range is recorded only when at least one bound is known. Contains skips a range
            // equal to one already added for this finding.
            if (intro != null || fixedV != null || lastAffected != null)
            {
                var range = new AffectedRange("purl", packageKey, intro, fixedV, lastAffected,
                                              Wildcard: false, Scheme: scheme);

                if (!f.AffectedRanges.Contains(range))
                {
                    f.AffectedRanges.Add(range);
                }
            }
        }
    }

    /// <summary>
    /// first_patched_version may be an object {"identifier":"..."}, a bare string or null; never throws.
    /// </summary>
    private static string? ReadFirstPatched(JsonElement v)
    {
        // An absent property gives null; object, string or any other kind is handled by the switch
        // below.
        if (!v.TryGetProperty("first_patched_version", out var p))
        {
            return null;
        }

        return p.ValueKind switch
        {
            JsonValueKind.Object => GetString(p, "identifier"),
            JsonValueKind.String => p.GetString(),
            _ => null
        };
    }

    /// <summary>
    /// GitHub range strings: "&gt;= 1.0.0, &lt; 1.0.17" — intro &gt;= first, fixed-by = first_patched_version.
    /// </summary>
    public static void ParseRange(string? range, string? firstPatched,
                                  out string? introduced, out string? fixedVer, out string? lastAffected)
    {
        // Worked example: ">= 1.0.0, < 1.0.17" with first patched "1.0.17" gives introduced
        // "1.0.0" and fixed "1.0.17", with lastAffected null. Empty input leaves all three null
        // unless firstPatched is set.
        introduced = null;
        fixedVer = null;
        lastAffected = null;

        if (!string.IsNullOrWhiteSpace(range))
        {
            // Each clause overwrites any earlier value of the same bound, so the last clause of a
            // kind wins.
            foreach (string clause in range.Split(','))
            {
                string c = clause.Trim();
                // ">=" and "<=" must be tested before ">" and "<"; otherwise ">= 1.0" would match
                // ">" and leave "= 1.0" as the version.
                if (c.StartsWith(">=", StringComparison.Ordinal))
                {
                    introduced = c[2..].Trim();
                }
                else if (c.StartsWith("<=", StringComparison.Ordinal))
                {
                    lastAffected = c[2..].Trim();
                }
                else if (c.StartsWith(">", StringComparison.Ordinal))
                {
                    // A strict ">" is stored as introduced just like ">=".
                    introduced = c[1..].Trim();
                }
                else if (c.StartsWith("<", StringComparison.Ordinal))
                {
                    fixedVer = c[1..].Trim();
                }
                else if (c.StartsWith("=", StringComparison.Ordinal))
                {
                    // "= 2.0" pins a single version, so it is both the introduced and the last
                    // affected version.
                    introduced = lastAffected = c[1..].Trim();
                }
                else if (c.Length > 0)
                {
                    // A bare version without an operator is treated as an exact pin.
                    introduced = lastAffected = c;
                }
            }
        }

        // first_patched_version overrides any "<" bound and clears lastAffected. For example, "<=
        // 1.2.3" with patched "1.2.4" ends as fixed "1.2.4" only.
        if (firstPatched is { Length: > 0 })
        {
            fixedVer = firstPatched;
            lastAffected = null;
        }
    }

    private static string PurlType(string ghEcosystem)
    {
        // Input is trimmed and lowercased; unlisted ecosystems such as "npm" or "maven" pass
        // through as their lowercase name.
        return ghEcosystem.Trim().ToLowerInvariant() switch
        {
            "pip" => "pypi",
            "go" => "golang",
            "rubygems" => "gem",
            "rust" => "cargo",
            "erlang" => "hex",
            "actions" => "github",
            var other => other
        };
    }

    private static DateTimeOffset? ParseDate(string? s)
    {
        // Values without an offset are read as UTC, and results are normalised to UTC; blank or
        // unparsable input gives null instead of throwing.
        return string.IsNullOrWhiteSpace(s) ||
               !DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                                        System.Globalization.DateTimeStyles.AssumeUniversal |
                                        System.Globalization.DateTimeStyles.AdjustToUniversal, out var d)
            ? null
            : d;
    }

    private static string? GetString(JsonElement e, string name)
    {
        // Missing properties and values that are not strings, including JSON null and numbers, all
        // return null.
        return e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }
}
