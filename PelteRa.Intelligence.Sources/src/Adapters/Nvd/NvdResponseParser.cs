/*
 * Converts one page of NVD CVE API JSON into SyncItems, each pairing a cve object's raw bytes with
 * a canonical finding, and into dead letters for entries that cannot be read. Parse walks the
 * vulnerabilities array. For each entry, BuildCandidate fills the identity fields, then ReadCwes,
 * ReadCpes and ReadCvss add weaknesses, CPE criteria with version ranges, and the highest CVSS
 * score. A bad entry fails alone and does not stop the rest of the page. The latest lastModified
 * seen is returned with the page counters.
 */
using System.Text;
using System.Text.Json;
using PelteRa.Intelligence.Core.Indexing;
using PelteRa.Intelligence.Core.Model;
using PelteRa.Intelligence.Core.Storage;

namespace PelteRa.Intelligence.Sources.Adapters.Nvd;

/// <summary>
/// Counters are copied from the response and are 0 when missing or not numeric. MaxLastModified is
/// null when no item had a parsable lastModified.
/// </summary>
public sealed record NvdPage(
    int TotalResults,
    int StartIndex,
    int ResultsPerPage,
    IReadOnlyList<SyncItem> Items,
    IReadOnlyList<DeadLetter> DeadLetters,
    DateTimeOffset? MaxLastModified);

/// <summary>
/// Parses an NVD CVE API <c>2.0</c> response into canonical findings plus SyncItems.
/// Pure: no I/O.
/// </summary>
public static class NvdResponseParser
{
    public static NvdPage Parse(byte[] body, string sourceId, DateTimeOffset retrievedUtc)
    {
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;

        int total = GetInt(root, "totalResults");
        int start = GetInt(root, "startIndex");
        int perPage = GetInt(root, "resultsPerPage");

        var items = new List<SyncItem>();
        var dead = new List<DeadLetter>();
        DateTimeOffset? maxMod = null;

        // A missing or non-array vulnerabilities property yields an empty page, not an error.
        if (root.TryGetProperty("vulnerabilities", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var vElem in arr.EnumerateArray())
            {
                // Placeholder id recorded in a dead letter when the failure happens before the
                // real id is read.
                string id = "(unknown)";
                try
                {
                    if (!vElem.TryGetProperty("cve", out var cve))
                    {
                        dead.Add(new DeadLetter(sourceId, id, "missing 'cve' object", RawBytes(vElem)));
                        continue;
                    }

                    // A missing or non-string id becomes a FormatException, which the catch below
                    // turns into a dead letter carrying the raw element.
                    id = GetString(cve, "id") ?? throw new FormatException("CVE has no id");

                    // The hash covers only the inner cve object, and the same hash is stamped on
                    // every claim built from it.
                    var raw = RawBytes(cve);
                    var hash = RawBlobStore.HashOf(raw);
                    var candidate = BuildCandidate(cve, id, sourceId, hash, retrievedUtc);

                    // Example: items with lastModified 10:00, none, and 12:00 give maxMod 12:00;
                    // entries with no date are skipped.
                    if (candidate.LastSourceModified is { } lm && (maxMod is null || lm > maxMod))
                    {
                        maxMod = lm;
                    }

                    items.Add(new SyncItem(id, raw, "application/json", candidate.LastSourceModified, candidate));
                }
                catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException)
                {
                    dead.Add(new DeadLetter(sourceId, id, ex.Message, RawBytes(vElem)));
                }
            }
        }

        return new NvdPage(total, start, perPage, items, dead, maxMod);
    }

    private static CanonicalFinding BuildCandidate(
        JsonElement cve, string id, string sourceId, string hash, DateTimeOffset retrieved)
    {
        var f = new CanonicalFinding
        {
            Type = FindingType.Cve,
            PrimaryIdentifier = id,
            Published = ParseNvdDate(GetString(cve, "published")),
            LastSourceModified = ParseNvdDate(GetString(cve, "lastModified")),
            State = MapState(GetString(cve, "vulnStatus")),
            Confidence = SourceConfidence.Authoritative,
        };

        f.Aliases.Add(new Alias(id, AliasType.Cve, "NVD", 1.0, null));

        // Description (English preferred).
        string? desc = SelectEnglish(cve, "descriptions");
        f.CanonicalDescription = desc;
        if (!string.IsNullOrWhiteSpace(desc))
        {
            f.SourceClaims.Add(new SourceClaim(
                sourceId, ClaimKind.Description, desc, RawObjectHash: hash, RetrievedUtc: retrieved));
        }

        ReadCwes(cve, f);
        ReadCpes(cve, f);
        ReadCvss(cve, f, sourceId, hash, retrieved);

        return f;
    }

    private static void ReadCwes(JsonElement cve, CanonicalFinding f)
    {
        if (!cve.TryGetProperty("weaknesses", out var weaknesses) ||
            weaknesses.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        foreach (var w in weaknesses.EnumerateArray())
        {
            // Each weakness entry contributes one value: the English one, or else the first. Only
            // values starting with "CWE-" are kept, so placeholders such as NVD-CWE-Other are
            // dropped, and Contains collapses duplicates repeated across entries.
            string? val = SelectEnglish(w, "description"); // weakness entries use the same {lang,value} shape
            if (val is { Length: > 0 } && val.StartsWith("CWE-", StringComparison.OrdinalIgnoreCase)
                && !f.Cwe.Contains(val))
            {
                f.Cwe.Add(val);
            }
        }
    }

    private static void ReadCpes(JsonElement cve, CanonicalFinding f)
    {
        if (!cve.TryGetProperty("configurations", out var configs) ||
            configs.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        foreach (var cfg in configs.EnumerateArray())
        {
            if (!cfg.TryGetProperty("nodes", out var nodes) || nodes.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            foreach (var node in nodes.EnumerateArray())
            {
                if (!node.TryGetProperty("cpeMatch", out var matches) ||
                    matches.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }

                foreach (var m in matches.EnumerateArray())
                {
                    string? criteria = GetString(m, "criteria");
                    // A match marked "vulnerable": false names only the platform the product runs on.
                    if (criteria is not { Length: > 0 }
                        || m.TryGetProperty("vulnerable", out var vulnerable) && vulnerable.ValueKind == JsonValueKind.False)
                    {
                        continue;
                    }

                    if (!f.Cpe.Contains(criteria))
                    {
                        f.Cpe.Add(criteria);
                    }

                    var range = BuildCpeRange(m, criteria);
                    // Deduplication here relies on AffectedRange's own equality.
                    if (range is not null && !f.AffectedRanges.Contains(range))
                    {
                        f.AffectedRanges.Add(range);
                    }
                }
            }
        }
    }

    private static AffectedRange? BuildCpeRange(JsonElement match, string criteria)
    {
        // Falls back to the full criteria string when CpeBase returns null.
        string cpeBase = IdentifierKeys.CpeBase(criteria) ?? criteria;
        string? startInc = GetString(match, "versionStartIncluding");
        string? startExc = GetString(match, "versionStartExcluding");
        string? endExc = GetString(match, "versionEndExcluding");
        string? endInc = GetString(match, "versionEndIncluding");

        // Start bound: inclusive wins, else exclusive.
        string? start = startInc ?? startExc;
        if (start is null && endExc is null && endInc is null)
        {
            // No range bounds: exact version from CPE field 6 (index 5).
            string[] parts = criteria.Split(':');
            string? ver = parts.Length > 5 ? parts[5] : null;
            bool wildcard = ver is null or "*" or "-" or "";
            return wildcard ? null : new AffectedRange("cpe", cpeBase, ver, null, ver);
        }

        // Positional order is start, exclusive end, inclusive end; the exact-version case above
        // fills both start and inclusive end.
        return new AffectedRange("cpe", cpeBase, start, endExc, endInc);
    }

    private static void ReadCvss(
        JsonElement cve, CanonicalFinding f, string sourceId, string hash, DateTimeOffset retrieved)
    {
        if (!cve.TryGetProperty("metrics", out var metrics) ||
            metrics.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        // The highest base score across v3.1, v3.0 and v2 wins. Because of the key order and the
        // strict > comparison, ties keep the earlier version. Example: v3.1 7.5 and v2 7.5 keep
        // the v3.1 vector; v3.1 9.8 and v2 10.0 pick v2.
        double? worst = null;
        string? worstVector = null;

        foreach (var key in new[] { "cvssMetricV31", "cvssMetricV30", "cvssMetricV2" })
        {
            if (!metrics.TryGetProperty(key, out var arr) || arr.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            foreach (var m in arr.EnumerateArray())
            {
                // Entries without cvssData, without baseScore, or with a non-numeric score are
                // skipped silently.
                if (!m.TryGetProperty("cvssData", out var data) ||
                    !data.TryGetProperty("baseScore", out var score) ||
                    score.ValueKind != JsonValueKind.Number)
                {
                    continue;
                }

                double s = score.GetDouble();
                string? vector = GetString(data, "vectorString");
                if (worst is null || s > worst.Value)
                {
                    worst = s;
                    worstVector = vector;
                }
            }
        }

        // At most one CVSS claim is added per finding, and only for the winning score.
        if (worst is not null)
        {
            f.CvssWorst = worst;
            f.SourceClaims.Add(new SourceClaim(
                sourceId, ClaimKind.Cvss, Text: null, CvssVector: worstVector,
                CvssScore: worst, RawObjectHash: hash, RetrievedUtc: retrieved));
        }
    }

    private static FindingState MapState(string? vulnStatus)
    {
        // The status is trimmed and compared case-insensitively; any other value, including null,
        // maps to Active.
        return vulnStatus?.Trim().ToLowerInvariant() switch
        {
            "rejected" => FindingState.Rejected,
            "withdrawn" => FindingState.Withdrawn, // defensive; not an NVD value, harmless if seen
            _ => FindingState.Active,              // Analyzed / Modified / Received / Awaiting Analysis / null
        };
    }

    /// <summary>Selects the English text from a {lang,value}[] array; falls back to the first entry.</summary>
    private static string? SelectEnglish(JsonElement parent, string arrayName)
    {
        if (!parent.TryGetProperty(arrayName, out var arr) || arr.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        // The first entry is kept as a fallback in case no "en" entry exists. Entries without a
        // string value are ignored even when their lang is "en". Returns null when the array is
        // missing or no entry has a value.
        string? first = null;
        foreach (var item in arr.EnumerateArray())
        {
            string? lang = GetString(item, "lang");
            string? value = GetString(item, "value");
            if (value is null)
            {
                continue;
            }

            first ??= value;
            if (string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase))
            {
                return value;
            }
        }

        return first;
    }

    /// <summary>NVD emits <c>2021-10-06T21:15:09.87</c> (no zone): treat as UTC.</summary>
    internal static DateTimeOffset? ParseNvdDate(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return null;
        }

        // AssumeUniversal applies only when the text has no offset, and AdjustToUniversal converts
        // any explicit offset to UTC. So "2021-10-06T21:15:09.87" becomes 21:15:09.870 +00:00.
        // Unparsable text returns null instead of throwing.
        return DateTimeOffset.TryParse(
            s,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
            out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Encodes the element's raw text exactly as it appears in the payload, so the hash follows the
    /// original formatting.
    /// </summary>
    private static byte[] RawBytes(JsonElement e) =>
        Encoding.UTF8.GetBytes(e.GetRawText());

    private static int GetInt(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number ? p.GetInt32() : 0;

    /// <summary>
    /// A property of any other kind, such as a number or null, reads as null.
    /// </summary>
    private static string? GetString(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
}
