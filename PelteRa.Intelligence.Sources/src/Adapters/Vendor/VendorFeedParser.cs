/*
 * Turns a vendor advisory feed body into SyncItems, each carrying a candidate finding and its raw
 * entry text. Parse sniffs the format and picks one of three lazy iterators that yield
 * format-neutral FeedItem records. Parse's loop drives that iteration, sends each item through
 * BuildCandidate and tracks the latest modified time as the feed's high-water mark. BuildCandidate
 * classifies each entry as CVE, erratum or plain vendor finding by scanning its title and summary
 * text.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using PelteRa.Intelligence.Core.Model;

namespace PelteRa.Intelligence.Sources.Adapters.Vendor;

/// <summary>
/// Parser for a vendor advisory feed (RSS, Atom or JSON). Each entry becomes one
/// <see cref="SyncItem"/> carrying a <c>CanonicalFinding</c> candidate that
/// already has the full model-shape to land in core's potential-findings
/// tables - a <c>PotentialInfo</c>, aliases and the raw entry.
/// </summary>
public static class VendorFeedParser
{
    /// <summary>
    /// Matches a CVE id with a four-digit year and a sequence of at least four digits, in any case.
    /// Only the first match in an entry is used.
    /// </summary>
    private static readonly Regex s_cve = new(@"CVE-\d{4}-\d{4,}", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Raw holds the entry's own text, and ContentType names the format it came from.
    /// </summary>
    private sealed record FeedItem(
        string? Title, string? Summary, string? Link, string? Severity,
        DateTimeOffset? Published, string ExternalId, string Raw, string ContentType);

    /// <summary>
    /// Parses the fetched feed body, format-sniffed (the extension is
    /// unreliable across vendors): starts with '{' or '[' means JSON, a
    /// &lt;feed root element means Atom, anything else RSS. A malformed feed
    /// throws.
    /// </summary>
    public static VendorFeed Parse(byte[] body, string sourceId, DateTimeOffset retrievedUtc)
    {
        // A UTF-8 byte order mark survives decoding as U+FEFF, which is trimmed off first, so a JSON
        // body with a BOM still sniffs as JSON.
        var text = Encoding.UTF8.GetString(body).TrimStart('\uFEFF').TrimStart();
        // The Atom check looks at the root element only, so an RSS body that contains "<feed" in its
        // content is still parsed as RSS.
        IEnumerable<FeedItem> items = text.StartsWith("{") || text.StartsWith("[") ? ParseJson(text)
            : XDocument.Parse(text).Root?.Name.LocalName == "feed" ? ParseAtom(text)
            : ParseRss(text);

        var records = new List<SyncItem>();
        DateTimeOffset? maxModified = null;
        // Enumerating here runs the lazy iterator, so a malformed entry body throws from this
        // loop.
        foreach (var it in items)
        {
            var candidate = BuildCandidate(it, sourceId, retrievedUtc);
            // LastSourceModified is the published date or, failing that, the retrieval time, so an
            // undated entry can raise the mark to retrievedUtc.
            if (candidate.LastSourceModified is { } lm && (maxModified is null || lm > maxModified))
            {
                maxModified = lm;
            }
            // The stored bytes are the entry's own text re-encoded as UTF-8, not a slice of the
            // original body.
            records.Add(new SyncItem(it.ExternalId, Encoding.UTF8.GetBytes(it.Raw), it.ContentType, candidate.LastSourceModified, candidate));
        }
        return new VendorFeed(records, maxModified);
    }

    private static CanonicalFinding BuildCandidate(FeedItem it, string sourceId, DateTimeOffset retrievedUtc)
    {
        // A null title or summary concatenates as empty, so the scan still works when either is
        // missing.
        var haystack = it.Title + " " + it.Summary;
        var cve = s_cve.Match(haystack);
        // The id is normalised to upper case, so "cve-2021-1234" becomes "CVE-2021-1234".
        var cveId = cve.Success ? cve.Value.ToUpperInvariant() : null;
        // The substring "errat" covers both "erratum" and "errata". A CVE match takes precedence
        // over this check when the type is chosen.
        var looksLikeErratum = haystack.Contains("errat", StringComparison.OrdinalIgnoreCase);
        var p = it.Published ?? retrievedUtc;
        var candidate = new CanonicalFinding
        {
            Type = cveId is not null ? FindingType.Cve : looksLikeErratum ? FindingType.Erratum : FindingType.Vendor,
            Title = it.Title,
            CanonicalDescription = it.Summary,
            Published = p,
            LastSourceModified = p,
            Confidence = SourceConfidence.High,
            Potential = new PotentialInfo(MachineDerived: true, RequiresValidation: true, Confidentiality.Public, EmbargoUntil: null,
                ReproductionStatus.Unconfirmed, SuspectedWeakness: null, ProvisionalSeverity: it.Severity, SupplierInteraction: it.Link,
                CveRequestStatus.None, DiscoveredUtc: p),
        };
        if (cveId is not null)
        {
            candidate.PrimaryIdentifier = cveId;
            candidate.Aliases.Add(new Alias(cveId, AliasType.Cve, sourceId));
        }
        // The link is preferred for the vendor alias. The external id is used only when there is
        // no link, and a blank value adds no alias.
        var linkOrId = it.Link ?? it.ExternalId;
        if (!string.IsNullOrWhiteSpace(linkOrId))
        {
            candidate.Aliases.Add(new Alias(linkOrId, AliasType.Vendor, sourceId));
        }
        return candidate;
    }

    private static IEnumerable<FeedItem> ParseRss(string xml)
    {
        var doc = XDocument.Parse(xml);
        foreach (var item in doc.Descendants("item"))
        {
            var title = (string?)item.Element("title");
            var link = (string?)item.Element("link");
            var guid = (string?)item.Element("guid");
            // The external id falls back from guid to link to title. Only when all three are
            // missing is a random GUID used, which differs on every parse.
            yield return new FeedItem(
                title,
                (string?)item.Element("description"),
                link,
                Severity: null,
                ParseDate((string?)item.Element("pubDate")),
                guid ?? link ?? title ?? Guid.NewGuid().ToString("N"),
                item.ToString(),
                "application/rss+xml");
        }
    }

    private static IEnumerable<FeedItem> ParseAtom(string xml)
    {
        var doc = XDocument.Parse(xml);
        XNamespace ns = "http://www.w3.org/2005/Atom";
        // Entries are matched only in the Atom namespace, so entry elements without that namespace
        // are skipped.
        foreach (var entry in doc.Descendants(ns + "entry"))
        {
            var title = (string?)entry.Element(ns + "title");
            var id = (string?)entry.Element(ns + "id");
            // Takes the href of the first link element, whatever its rel attribute.
            var link = entry.Elements(ns + "link").FirstOrDefault()?.Attribute("href")?.Value;
            // Falls back to content when there is no summary.
            var summary = (string?)entry.Element(ns + "summary") ?? (string?)entry.Element(ns + "content");
            yield return new FeedItem(
                title,
                summary,
                link,
                Severity: null,
                ParseDate((string?)entry.Element(ns + "updated")),
                id ?? link ?? title ?? Guid.NewGuid().ToString("N"),
                entry.ToString(),
                "application/atom+xml");
        }
    }

    private static IEnumerable<FeedItem> ParseJson(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // Accepts a bare array or an object with an "items" array, then an "advisories" array; any
        // other shape yields no entries.
        var items = root.ValueKind == JsonValueKind.Array ? root
            : root.TryGetProperty("items", out var ji) ? ji
            : root.TryGetProperty("advisories", out var ja) ? ja
            : default;
        if (items.ValueKind != JsonValueKind.Array)
        {
            yield break;
        }
        foreach (var item in items.EnumerateArray())
        {
            var title = Str(item, "title") ?? Str(item, "name");
            var link = Str(item, "link") ?? Str(item, "url");
            var id = Str(item, "id") ?? link ?? title ?? Guid.NewGuid().ToString("N");
            yield return new FeedItem(
                title,
                Str(item, "summary") ?? Str(item, "description"),
                link,
                Str(item, "severity"),
                ParseDate(Str(item, "published") ?? Str(item, "date")),
                id,
                item.GetRawText(),
                "application/json");
        }
    }

    /// <summary>
    /// Parses with invariant culture and treats a date with no offset as UTC before normalising to
    /// UTC. A blank or unparseable value gives null.
    /// </summary>
    private static DateTimeOffset? ParseDate(string? s) =>
        !string.IsNullOrWhiteSpace(s) && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) ? d : null;

    /// <summary>
    /// Returns only string-valued properties, so a numeric "id" reads as null and the id falls back
    /// to the link.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
}
