using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using PelteRa.Intelligence.Core.Indexing;
using PelteRa.Intelligence.Core.Model;
using PelteRa.Intelligence.Core.Storage;

namespace PelteRa.Intelligence.Sources.Adapters.Csaf;

/// <summary>
/// Parses a CSAF 2.0 advisory into its component parts.
/// </summary>
/// <remarks>
/// <para>
/// <strong>Component ids.</strong> CSAF identifies products by <c>product_id</c> within a
/// document, and those ids are only meaningful inside it. The parser resolves each one to its
/// product identification helper (a CPE or a purl) so vulnerability matching works against
/// real software rather than vendor strings.
/// </para>
/// <para>
/// <strong>VEX.</strong> Every per-product status — <c>known_not_affected</c>,
/// <c>known_affected</c>, <c>fixed</c>, or <c>under_investigation</c> — becomes a discrete
/// <see cref="VexAssertion"/> with its own issuer, justification, and validity.
/// </para>
/// </remarks>
public static class CsafParser
{
    /// <summary>Parses one CSAF advisory.</summary>
    public static CsafDocument Parse(byte[] body, string sourceId, DateTimeOffset retrievedUtc)
    {
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;

        // A missing "document" leaves d as default (Undefined kind). The later ValueKind checks,
        // and Str's own check, keep reads on it from throwing.
        var d = root.TryGetProperty("document", out var document) ? document : default;
        var category = d.ValueKind == JsonValueKind.Object ? Str(d, "category") : null;
        var publisher = d.ValueKind == JsonValueKind.Object && d.TryGetProperty("publisher", out var pub) ? Str(pub, "name") : null;
        var released = ReadReleaseDate(d);

        // The high-water mark is the document's own release date.
        DateTimeOffset? contentWatermark = released;

        var products = new Dictionary<string, CsafProduct>(StringComparer.Ordinal);
        if (root.TryGetProperty("product_tree", out var tree))
        {
            // The top level has no inherited version. Only product_version branches beneath it set
            // one.
            BuildProducts(tree, inheritedVersion: null, products);
        }

        // csaf_vex documents produce only VEX assertions and no findings; every other category
        // produces only findings.
        var isVex = string.Equals(category, "csaf_vex", StringComparison.OrdinalIgnoreCase);
        var items = new List<SyncItem>();
        var vex = new List<VexAssertion>();

        if (root.TryGetProperty("vulnerabilities", out var vulns) && vulns.ValueKind == JsonValueKind.Array)
        {
            foreach (var v in vulns.EnumerateArray())
            {
                if (isVex)
                {
                    vex.AddRange(BuildVex(v, products, issuer: publisher, issuedAt: released, validUntil: null, sourceTitle: Str(d, "title")));
                }
                else
                {
                    var item = BuildAdvisoryItem(v, products, sourceId, publisher, released, retrievedUtc);
                    if (item is not null)
                    {
                        items.Add(item);
                    }
                }
            }
        }

        return new CsafDocument(category, publisher, items, vex, contentWatermark);
    }

    /// <summary>
    /// Walks <c>product_tree</c>. Products are declared once and referenced by id from the
    /// rest of the document; a branch carries the version context its children inherit.
    /// </summary>
    private static void BuildProducts(JsonElement node, string? inheritedVersion, Dictionary<string, CsafProduct> products)
    {
        // Leaf products declared here are full_product_names.
        if (node.TryGetProperty("full_product_names", out var full) && full.ValueKind == JsonValueKind.Array)
        {
            foreach (var product in full.EnumerateArray())
            {
                AddProduct(product, inheritedVersion, products);
            }
        }

        if (!node.TryGetProperty("branches", out var branches) || branches.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        foreach (var branch in branches.EnumerateArray())
        {
            // A product_version branch pins a version for everything beneath it; any other
            // branch category (vendor, product_name, architecture) passes the version through.
            var version = string.Equals(Str(branch, "category"), "product_version", StringComparison.OrdinalIgnoreCase)
                ? Str(branch, "name")
                : inheritedVersion;

            if (branch.TryGetProperty("product", out var product))
            {
                AddProduct(product, version, products);
            }

            // Recurses with this branch's version, so a nested product_version overrides an outer
            // one for its own subtree.
            BuildProducts(branch, version, products);
        }
    }

    private static void AddProduct(JsonElement product, string? version, Dictionary<string, CsafProduct> products)
    {
        var id = Str(product, "product_id");
        if (id is null)
        {
            return;
        }

        string? cpe = null, purl = null;
        if (product.TryGetProperty("product_identification_helper", out var helper))
        {
            cpe = Str(helper, "cpe");
            purl = Str(helper, "purl");
        }

        // A later declaration of the same id overwrites an earlier one, so the last declaration in
        // tree order wins.
        products[id] = new CsafProduct(id, Str(product, "name"), cpe, purl, version);
    }

    // ---- advisories ----

    private static SyncItem? BuildAdvisoryItem(
        JsonElement v, Dictionary<string, CsafProduct> products,
        string sourceId, string? publisher, DateTimeOffset? released, DateTimeOffset retrievedUtc)
    {
        var cve = Str(v, "cve");
        // The raw text of this one vulnerability is what gets hashed and stored, so the hash
        // identifies the entry, not the whole advisory.
        var rawPayload = Encoding.UTF8.GetBytes(v.GetRawText());
        var hash = RawBlobStore.HashOf(rawPayload);
        // Claims from different publishers stay distinguishable, and a missing or empty publisher
        // falls back to a plain "csaf".
        var source = publisher is { Length: > 0 } ? "csaf:" + publisher : "csaf";

        var finding = new CanonicalFinding
        {
            Type = cve is null ? FindingType.Csaf : FindingType.Cve,
            PrimaryIdentifier = cve ?? Str(v, "title"),
            Title = Str(v, "title"),
            LastSourceModified = released,
            Published = released,
            Confidence = SourceConfidence.High,
        };

        if (cve is { Length: > 0 })
        {
            finding.Aliases.Add(new Alias(cve, AliasType.Cve, publisher ?? "CSAF", 1.0));
        }
        else if (finding.PrimaryIdentifier is { Length: > 0 })
        {
            finding.Aliases.Add(new Alias(finding.PrimaryIdentifier, AliasType.Vendor, publisher ?? "CSAF", 1.0));
        }

        if (v.TryGetProperty("cwe", out var cwe))
        {
            var id = Str(cwe, "id");
            // Only the single cwe object is read, so at most one weakness is added per
            // vulnerability.
            if (id is { Length: > 0 } && !finding.Cwe.Contains(id))
            {
                finding.Cwe.Add(id);
            }
        }

        ReadScores(v, finding, source, hash, retrievedUtc);
        ReadRemediations(v, finding);
        ReadThreats(v, finding);
        ReadAffectedProducts(v, products, finding);

        // Drops entries with no CVE, no title and no ranges, since nothing could identify or match
        // them.
        if (finding.PrimaryIdentifier is null && finding.AffectedRanges.Count == 0)
        {
            return null;
        }

        // Picks the external id in order: CVE, then title, then the payload hash. For an entry
        // kept only because it has ranges, the hash ensures there is always an id.
        return new SyncItem(cve ?? finding.PrimaryIdentifier ?? hash, rawPayload, "application/json", released, finding);
    }

    /// <summary>
    /// Adds one SourceClaim per CVSS version present and raises CvssWorst to the highest base
    /// score; a score entry with no numeric baseScore adds nothing.
    /// </summary>
    private static void ReadScores(JsonElement v, CanonicalFinding f, string source, string hash, DateTimeOffset retrievedUtc)
    {
        if (!v.TryGetProperty("scores", out var scores) || scores.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        // Each score object may carry the same CVSS claim under several versions. Record all
        // of them — they are distinct claims — and keep the highest base score as CvssWorst.
        foreach (var score in scores.EnumerateArray())
        {
            foreach (var key in new[] { "cvss_v4", "cvss_v3", "cvss_v2" })
            {
                if (!score.TryGetProperty(key, out var cvss) || !cvss.TryGetProperty("baseScore", out var scoreProp) || scoreProp.ValueKind != JsonValueKind.Number)
                {
                    continue;
                }

                var baseScore = scoreProp.GetDouble();
                f.SourceClaims.Add(new SourceClaim(source, ClaimKind.Cvss, null, Str(cvss, "vectorString"), baseScore, null, null, hash, retrievedUtc));

                if (f.CvssWorst is null || baseScore > f.CvssWorst)
                {
                    f.CvssWorst = baseScore;
                }
            }
        }
    }

    private static void ReadRemediations(JsonElement v, CanonicalFinding f)
    {
        if (!v.TryGetProperty("remediations", out var rem) || rem.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        var parts = new List<string>();
        foreach (var r in rem.EnumerateArray())
        {
            var details = Str(r, "details");
            if (details is { Length: > 0 })
            {
                // A remediation with no category still produces a "[] " prefix. Entries without
                // details are dropped.
                parts.Add("[" + Str(r, "category") + "] " + details);
            }
        }

        if (parts.Count > 0)
        {
            f.KnownRemediation = string.Join(" | ", parts);
        }
    }

    private static void ReadThreats(JsonElement v, CanonicalFinding f)
    {
        if (!v.TryGetProperty("threats", out var threats) || threats.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        foreach (var t in threats.EnumerateArray())
        {
            if (!string.Equals(Str(t, "category"), "exploit_status", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A missing details string becomes empty, so it matches nothing and the state is left
            // as it was. The checks run in order, so text containing both "exploited" and "poc"
            // maps to ActiveExploitation unless the text negates exploitation. A later
            // exploit_status threat overwrites an earlier one, so the last matching entry wins
            // even when it is weaker.
            var d = Str(t, "details")?.ToLowerInvariant() ?? string.Empty;
            // Negated wording ("not known to be exploited", "no evidence of exploitation in the
            // wild", "Exploited:No", "exploitation: none") is no exploitation signal.
            var negated = Regex.IsMatch(d, @"\b(not|no|never)\b[^.;]*(exploit|in the wild)|unexploited|exploit\w*\s*(:|is|has)?\s*(no|none|not)\b");
            if (!negated && (d.Contains("exploited") || d.Contains("in the wild")))
            {
                f.ExploitState = ExploitState.Active;
            }
            else if (d.Contains("proof") || d.Contains("poc"))
            {
                f.ExploitState = ExploitState.Poc;
            }
        }
    }

    /// <summary>
    /// Folds every known-affected product into the canonical finding's identifier sets and
    /// resolves its version window. Products are resolved by reference, so an advisory that
    /// names a product in <c>product_status</c> but declares it in <c>branches</c> still
    /// matches.
    /// </summary>
    private static void ReadAffectedProducts(JsonElement v, Dictionary<string, CsafProduct> products, CanonicalFinding f)
    {
        if (!v.TryGetProperty("product_status", out var status))
        {
            return;
        }

        // Every id in these three sections is treated the same way: as an affected product, with
        // no distinction between first and last affected.
        string[] affectedSections = { "known_affected", "first_affected", "last_affected" };
        foreach (var section in affectedSections)
        {
            if (!status.TryGetProperty(section, out var list) || list.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            foreach (var idEl in list.EnumerateArray())
            {
                var id = idEl.GetString();
                // Ids that were never declared in product_tree are skipped, because there is no
                // CPE or purl to resolve them to.
                if (id is null || !products.TryGetValue(id, out var product))
                {
                    continue;
                }

                AddAffected(f, product);
            }
        }
    }

    private static void AddAffected(CanonicalFinding f, CsafProduct p)
    {
        if (p.Cpe is { Length: > 0 } && !f.Cpe.Contains(p.Cpe)) f.Cpe.Add(p.Cpe);
        if (p.Purl is { Length: > 0 } && !f.Purls.Contains(p.Purl)) f.Purls.Add(p.Purl);

        // Identifiers are added before the version check, so an unversioned product still
        // contributes its CPE and purl.
        if (p.Version is not { Length: > 0 })
        {
            return; // named but unversioned: asserts applicability without a range.
        }

        // CPE is tried before purl, and the return stops here, so a product with both yields only
        // one range. If no CPE base key can be derived, the code falls through to purl.
        if (p.Cpe is { Length: > 0 })
        {
            var baseKey = IdentifierKeys.CpeBase(p.Cpe);
            if (baseKey is not null)
            {
                // The single pinned version is used as both the lower and upper bound, so the
                // range covers exactly that one version.
                AddRange(f, new AffectedRange("cpe", baseKey, p.Version, null, p.Version, false, "generic"));
                return;
            }
        }

        if (p.Purl is { Length: > 0 })
        {
            var baseKey = IdentifierKeys.PurlBase(p.Purl);
            if (baseKey is not null)
            {
                AddRange(f, new AffectedRange("purl", baseKey, p.Version, null, p.Version, false, EcosystemSchemeMap.For(PurlType(p.Purl))));
            }
        }
    }

    // ---- VEX ----

    private static IEnumerable<VexAssertion> BuildVex(
        JsonElement v, Dictionary<string, CsafProduct> products,
        string? issuer, DateTimeOffset? issuedAt, DateTimeOffset? validUntil, string? sourceTitle)
    {
        var cve = Str(v, "cve");
        if (!v.TryGetProperty("product_status", out var status))
        {
            yield break;
        }

        (string Section, VexStatus Status)[] sections =
        {
            ("known_not_affected", VexStatus.NotAffected),
            ("known_affected", VexStatus.Affected),
            ("fixed", VexStatus.Fixed),
            ("under_investigation", VexStatus.UnderInvestigation),
        };

        var flag = FirstFlagLabel(v);
        foreach (var (section, vexStatus) in sections)
        {
            if (!status.TryGetProperty(section, out var list) || list.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            foreach (var idEl in list.EnumerateArray())
            {
                var id = idEl.GetString();
                // Ids without a declared product are still emitted, with null cpe, purl and
                // version, so the status claim is not lost.
                var product = id is not null && products.TryGetValue(id, out var found) ? found : null;

                yield return new VexAssertion(
                    cve,
                    id,
                    product?.Cpe,
                    product?.Purl,
                    product?.Version,
                    vexStatus,
                    flag,
                    null,
                    null,
                    issuer,
                    issuedAt,
                    validUntil,
                    sourceTitle);
            }
        }
    }

    private static string? FirstFlagLabel(JsonElement v)
    {
        // Only the first flag's label is used, and it applies to every assertion from this
        // vulnerability regardless of which product the flag names.
        if (!v.TryGetProperty("flags", out var flags) || flags.ValueKind != JsonValueKind.Array || flags.GetArrayLength() == 0)
        {
            return null;
        }

        return Str(flags[0], "label");
    }

    // ---- small helpers ----

    private static void AddRange(CanonicalFinding f, AffectedRange range)
    {
        // Keeps ranges unique when several product ids resolve to the same base key and version.
        // This relies on AffectedRange equality.
        if (!f.AffectedRanges.Contains(range))
        {
            f.AffectedRanges.Add(range);
        }
    }

    /// <summary>The ecosystem portion of a purl (<c>pkg:npm/x@1</c> → <c>npm</c>).</summary>
    private static string PurlType(string purl)
    {
        var slash = purl.IndexOf('/');
        var colon = purl.IndexOf(':');
        // With no colon, or a slash that does not come after the colon, the text is not a
        // recognisable purl, so it falls back to "generic". For example, "pkg:npm/x@1" has its
        // colon at 3 and slash at 7, giving "npm".
        if (colon < 0 || slash <= colon)
        {
            return "generic";
        }

        return purl[(colon + 1)..slash];
    }

    private static DateTimeOffset? ReadReleaseDate(JsonElement document)
    {
        if (document.ValueKind != JsonValueKind.Object || !document.TryGetProperty("tracking", out var tracking))
        {
            return null;
        }

        // current_release_date wins; initial_release_date is used only when the current one is
        // missing or cannot be parsed.
        return ParseDate(Str(tracking, "current_release_date")) ?? ParseDate(Str(tracking, "initial_release_date"));
    }

    /// <summary>
    /// Timestamps without an offset are read as UTC, and all results are normalised to UTC so
    /// watermarks compare consistently. Text that cannot be parsed gives null and is not treated as
    /// an error.
    /// </summary>
    private static DateTimeOffset? ParseDate(string? s) =>
        string.IsNullOrWhiteSpace(s)
            ? null
            : DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d)
                ? d
                : null;

    /// <summary>
    /// Any non-string value, including numbers, yields null, as does a receiver that is not an
    /// object. That lets callers chain lookups on default or missing elements without throwing.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString()
            : null;
}
