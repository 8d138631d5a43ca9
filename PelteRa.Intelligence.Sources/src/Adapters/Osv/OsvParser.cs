/*
 * Turns one OSV feed body into SyncItems, each carrying the record's raw JSON bytes and a
 * CanonicalFinding built from it, plus dead letters for records that fail. Parse accepts a
 * top-level array, an object with a vulns array, or a single record. It also tracks the newest
 * modified date across the records that succeed. BuildCandidate chooses the primary identifier and
 * aliases, then ReadAffected adds purls, ecosystem/name pairs and version ranges from the affected
 * entries.
 */
using System.Globalization;
using System.Text.Json;
using PelteRa.Intelligence.Core.Indexing;
using PelteRa.Intelligence.Core.Model;
using PelteRa.Intelligence.Core.Storage;
namespace PelteRa.Intelligence.Sources.Adapters.Osv;

public static class OsvParser
{
    /// <summary>Defensively parse an OSV feed member (single record, array, or document with `vulns`).</summary>
    public static OsvBatch Parse(byte[] body, string sourceId, DateTimeOffset retrievedUtc)
    {
        // A malformed body throws here, outside the per-record try, so the whole batch fails
        // instead of producing a dead letter.
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        IEnumerable<JsonElement> records;
        if (root.ValueKind == JsonValueKind.Array) records = root.EnumerateArray();
        else if (root.TryGetProperty("vulns", out var vulns) && vulns.ValueKind == JsonValueKind.Array) records = vulns.EnumerateArray();
        else records = [root];

        var items = new List<SyncItem>();
        var dead = new List<DeadLetter>();
        DateTimeOffset? max = null;
        foreach (var rec in records)
        {
            // rawId keeps this value in the dead letter when the record has no string id.
            string rawId = "(unknown)";
            try
            {
                rawId = GetString(rec, "id") ?? throw new FormatException("OSV record has no id");
                // Hashing each record's own raw text, rather than the whole body, gives every
                // record in an array its own hash.
                var bytes = System.Text.Encoding.UTF8.GetBytes(rec.GetRawText());
                var hash = RawBlobStore.HashOf(bytes);
                var candidate = BuildCandidate(rec, rawId, sourceId, hash, retrievedUtc);
                if (candidate.LastSourceModified is { } m && (max is null || m > max)) max = m;
                items.Add(new SyncItem(rawId, bytes, "application/json", candidate.LastSourceModified, candidate));
            }
            catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException)
            {
                dead.Add(new DeadLetter(sourceId, rawId, ex.Message, System.Text.Encoding.UTF8.GetBytes(rec.GetRawText())));
            }
        }
        return new OsvBatch(items, dead, max);
    }

    private static CanonicalFinding BuildCandidate(JsonElement rec, string id, string sourceId, string hash, DateTimeOffset retrievedUtc)
    {
        var aliases = new List<string>();
        // Non-string alias entries are dropped.
        if (rec.TryGetProperty("aliases", out var a) && a.ValueKind == JsonValueKind.Array)
            aliases.AddRange(a.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!));

        // Canonical identifier: first CVE-* alias, else the OSV/GHSA id (CVE-primary; external markers for GHSA).
        var primary = aliases.FirstOrDefault(x => x.StartsWith("CVE-", StringComparison.OrdinalIgnoreCase)) ?? id;

        // For example, id GHSA-x with aliases [CVE-1, CVE-2] gives primary CVE-1 and Type Cve.
        // With no CVE alias, the OSV id itself is primary.
        var f = new CanonicalFinding
        {
            Type = InferType(primary),
            PrimaryIdentifier = primary,
            Title = GetString(rec, "summary"),
            CanonicalDescription = GetString(rec, "details") ?? GetString(rec, "summary"),
            Published = ParseDate(GetString(rec, "published")),
            LastSourceModified = ParseDate(GetString(rec, "modified")),
            Confidence = SourceConfidence.High
        };
        // The record's own id goes first, then each alias not already present (compared
        // case-insensitively), so an alias equal to the id is not duplicated.
        f.Aliases.Add(new Alias(id, InferAliasType(id), "OSV", 1));
        foreach (var x in aliases) if (!f.Aliases.Any(al => string.Equals(al.Value, x, StringComparison.OrdinalIgnoreCase))) f.Aliases.Add(new Alias(x, InferAliasType(x), "OSV", 1));

        // A description claim is added only when details or summary is non-blank; the hash ties
        // that claim to the raw record bytes.
        if (!string.IsNullOrWhiteSpace(f.CanonicalDescription))
            f.SourceClaims.Add(new SourceClaim(sourceId, ClaimKind.Description, f.CanonicalDescription!, RawObjectHash: hash, RetrievedUtc: retrievedUtc));

        ReadAffected(rec, f);
        return f;
    }

    private static void ReadAffected(JsonElement rec, CanonicalFinding f)
    {
        // A missing or non-array affected field leaves the finding without purls or ranges.
        if (!rec.TryGetProperty("affected", out var aff) || aff.ValueKind != JsonValueKind.Array) return;
        foreach (var one in aff.EnumerateArray())
        {
            // Entries without a package object are skipped.
            if (!one.TryGetProperty("package", out var pkg)) continue;
            string? eco = GetString(pkg, "ecosystem"), name = GetString(pkg, "name");
            // An explicit purl is preferred; otherwise one is built from ecosystem and name. For
            // example, ecosystem "Debian:11" with name "openssl" gives "pkg:debian/openssl".
            string? purl = GetString(pkg, "purl") ?? (eco is not null && name is not null ? SynthPurl(eco, name) : null);
            if (!string.IsNullOrWhiteSpace(purl) && !f.Purls.Contains(purl!)) f.Purls.Add(purl!);
            // The Contains checks collapse duplicates across affected entries.
            if (eco is not null && name is not null) { var t = $"{eco}/{name}"; if (!f.AffectedTechnologies.Contains(t)) f.AffectedTechnologies.Add(t); }

            var purlscheme = EcosystemSchemeMap.For(eco);
            // When PurlBase returns null, the full purl is used as the range's package key.
            var purlBase = IdentifierKeys.PurlBase(purl) ?? purl!;
            if (one.TryGetProperty("ranges", out var ranges) && ranges.ValueKind == JsonValueKind.Array)
                foreach (var r in ranges.EnumerateArray())
                {
                    if (string.Equals(GetString(r, "type"), "GIT", StringComparison.OrdinalIgnoreCase)) continue; // git commit ranges don't map to package versions
                    if (!r.TryGetProperty("events", out var events) || events.ValueKind != JsonValueKind.Array) continue;
                    // Events are read in order: introduced opens an interval, and fixed or
                    // last_affected closes it and emits a range.
                    string? introduced = null, @fixed = null, lastAffected = null;
                    foreach (var ev in events.EnumerateArray())
                    {
                        // An introduced value of "0" is stored as null, the same as having no
                        // lower bound.
                        if (GetString(ev, "introduced") is { } i) introduced = i == "0" ? null : i;
                        if (GetString(ev, "fixed") is { } x) @fixed = x;
                        if (GetString(ev, "last_affected") is { } la) lastAffected = la;
                        // Trace: events [introduced 1.0, fixed 1.5, introduced 2.0] emit (1.0,
                        // 1.5) at the fixed event. The open (2.0, none) interval is then added
                        // after the loop.
                        if (@fixed is null && lastAffected is null) continue;
                        var closed = new AffectedRange("purl", purlBase, introduced, @fixed, lastAffected, false, purlscheme);
                        if (!f.AffectedRanges.Contains(closed)) f.AffectedRanges.Add(closed);
                        // Resetting all three bounds means the next interval starts with no lower
                        // or upper bound.
                        introduced = @fixed = lastAffected = null;
                    }
                    // A trailing interval that carries none of the three bounds is skipped.
                    if (introduced is null && @fixed is null && lastAffected is null) continue;
                    // The trailing interval usually has only introduced set, such as 2.0 with no
                    // fix, and is added with null upper bounds.
                    var ar = new AffectedRange("purl", purlBase, introduced, @fixed, lastAffected, false, purlscheme);
                    if (!f.AffectedRanges.Contains(ar)) f.AffectedRanges.Add(ar);
                }
        }
    }

    /// <summary>
    /// Takes the ecosystem text before the first colon, trimmed and lowercased; the name is
    /// inserted as given.
    /// </summary>
    private static string SynthPurl(string ecosystem, string name) => $"pkg:{ecosystem.Split(':')[0].Trim().ToLowerInvariant()}/{name}";

    /// <summary>
    /// The prefix checks ignore case, and anything that is neither CVE nor GHSA falls through to
    /// Osv.
    /// </summary>
    private static FindingType InferType(string id) =>
        id.StartsWith("CVE-", StringComparison.OrdinalIgnoreCase) ? FindingType.Cve :
        id.StartsWith("GHSA-", StringComparison.OrdinalIgnoreCase) ? FindingType.Ghsa : FindingType.Osv;

    private static AliasType InferAliasType(string id) =>
        id.StartsWith("CVE-", StringComparison.OrdinalIgnoreCase) ? AliasType.Cve :
        id.StartsWith("GHSA-", StringComparison.OrdinalIgnoreCase) ? AliasType.Ghsa : AliasType.Osv;

    /// <summary>
    /// Values without an offset are taken as UTC, and results are normalised to UTC; blank or
    /// unparseable text gives null.
    /// </summary>
    private static DateTimeOffset? ParseDate(string? s) => string.IsNullOrWhiteSpace(s) ? null : DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) ? d : null;
    /// <summary>
    /// A non-string value such as a number or JSON null yields null, the same as an absent
    /// property.
    /// </summary>
    private static string? GetString(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
