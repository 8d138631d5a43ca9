using System;
using System.Collections.Generic;
using System.Linq;

namespace PelteRa.Assessment.Core.Sources;

/// <summary>Central source-authority engine — SINGLE source (tiers + resolution).
///
/// TIER SEMANTIC: lower tier = MORE trusted. 1 = official primary (standards bodies,
/// manufacturers); 2 = distributor; 3 = cross-reference / comparison / scholarly;
/// 4 = generic web (fallback).
/// </summary>
public static class SourceAuthority
{
    public static readonly IReadOnlyDictionary<int, string> TierNames = new Dictionary<int, string>
    {
        [1] = "primary",
        [2] = "distributor",
        [3] = "cross-reference",
        [4] = "low-ranking",
    };

    /// <summary>Host whitelists per tier (codified, versioned here).</summary>
    public static readonly IReadOnlyDictionary<int, string[]> Whitelist = new Dictionary<int, string[]>
    {
        [1] = new[]
        {
            "iec.ch", "iso.org", "jedec.org", "sae.org", "aec-council.com", "nist.gov",
            "mil-std.com", "everyspec.com", "ieee.org", "etsi.org", "ansi.org", "din.de",
            "cenelec.eu", "ti.com", "analog.com", "adi.com", "maximintegrated.com",
            "nxp.com", "st.com", "infineon.com", "microchip.com", "atmel.com", "renesas.com",
            "rohm.com", "toshiba.semicon-storage.com", "onsemi.com", "onsemiconductor.com",
            "diodes.com", "vishay.com", "murata.com", "tdk.com", "kemet.com", "yageo.com",
            "avx.com", "panasonic.com", "samsung.com", "sandisk.com", "micron.com", "intel.com",
            "amd.com", "xilinx.com", "altera.com", "lattice.com", "nvidia.com", "broadcom.com",
            "qualcomm.com", "mediatek.com", "skyworksinc.com", "qorvo.com", "cypress.com",
            "silabs.com", "dialog-semiconductor.com", "nordicsemi.com", "espressif.com",
            "arm.com", "powerintegrations.com", "richtek.com", "linear.com", "freescale.com",
            "fairchildsemi.com",
        },
        [2] = new[]
        {
            "digikey.com", "digikey.co.uk", "digikey.de", "mouser.com", "mouser.co.uk", "mouser.de",
            "farnell.com", "element14.com", "newark.com", "arrow.com", "rs-online.com",
            "rs-components.com", "radiospares.com", "lcsc.com", "szlcsc.com", "tti.com",
            "ttiinc.com", "avnet.com", "avnet-memec.com", "chip1stop.com", "chip-one-stop.com",
            "future-electronics.com", "futureelectronics.com", "win-source.net",
        },
        [3] = new[]
        {
            "octopart.com", "findchips.com", "oemsecrets.com", "alldatasheet.com",
            "datasheetcatalog.com", "datasheetarchive.com", "datasheets360.com",
            "fides-reliability.org", "siemens.com/siemens-sn-29500", "telcordia.com",
            "ieeexplore.ieee.org", "sciencedirect.com", "arxiv.org", "researchgate.net",
            "mdpi.com", "springer.com", "tandfonline.com", "acm.org", "jstor.org", "nasa.gov",
            "esa.int", "cern.ch",
        },
        [4] = new[]
        {
            "wikipedia.org", "wiktionary.org", "stackexchange.com", "stackoverflow.com",
            "superuser.com", "electronics.stackexchange.com", "reddit.com", "eevblog.com",
            "edaboard.com", "electro-tech-online.com", "hackaday.com", "hackaday.io",
            "instructables.com", "quora.com", "medium.com", "dev.to", "blogspot.com",
            "wordpress.com", "github.io", "blogger.com", "youtube.com", "youtu.be", "vimeo.com",
            "wikipedia.fr", "wikipedia.de", "baidu.com", "zhihu.com",
        },
    };

    /// <summary>Host => tier (1..3, or 4 for unknown/generic). Suffix matching.</summary>
    public static int ClassifySource(string url)
    {
        string host = Netloc(url);
        // Tiers are scanned in trust order and the first match wins. A host listed under more than
        // one tier suffix, such as ieeexplore.ieee.org (ieee.org in tier 1, itself in tier 3),
        // therefore gets the more trusted tier.
        for (int tier = 1; tier <= 4; tier++)
        {
            foreach (string pattern in Whitelist[tier])
            {
                if (Matches(host, pattern))
                {
                    return tier;
                }
            }
        }
        // Any host on no list, including an empty one, falls into the generic tier rather than
        // failing.
        return 4;
    }

    /// <summary>Resolve a disparity.
    ///
    /// Precedence: a user correction WINS. Then the web majority of the most trusted tier
    /// that has any observation (strict decreasing-tier precedence). Anything else is
    /// flagged.
    ///
    /// A tier that HAS an answer outranks any lower tier — T1 beats a T4 catch-all. Only a
    /// tier with NO answer lets the next lower tier win.
    /// </summary>
    public static ConflictResolution ResolveConflict(
        string field, IReadOnlyList<Observation> observations, string? designator = null)
    {
        var user = observations.Where(o => o.IsUser).ToList();
        var web = observations.Where(o => !o.IsUser).ToList();
        // Null when there is no user observation. It is only used once user.Count > 0 is checked
        // below.
        var userMajority = Majority(user.Select(o => o.Value).ToList()).Winner;
        var webResult = WebWinner(web);

        // Evidence lists every observation, user and web, in input order. TierNames[o.Tier] throws
        // for a web observation whose Tier is outside 1..4.
        var evidence = observations.Select(o => new EvidenceItem(
            o.Source, o.Tier, o.IsUser ? "user" : TierNames[o.Tier], o.Value, o.ObservedAt, o.ManufacturerMatch))
            .ToList();

        if (user.Count > 0)
        {
            // The web result is still computed and reported beside the user value, so the record
            // shows whether the correction agreed with, overrode, or stood in for the web answer.
            string resolution = webResult.Winner == null ? "user_only" : webResult.Winner == userMajority ? "user_matches_web" : "user_overrides_web";
            return new ConflictResolution(field, designator, userMajority, "user_majority", resolution,
                webResult.WinningTier, webResult.WinningTierName, webResult.Tied, evidence);
        }
        if (webResult.Winner == null)
        {
            return new ConflictResolution(field, designator, null, "none", "no_observations", null, null, false, evidence);
        }
        // Each test reads the winning tier, so a tier-4 win reports web_fallback_to_t4 however
        // many sources agree. TierSize counts every observation in the tier, not only the
        // manufacturer-matched ones used to vote. For example, two tier-1 sites agreeing with no
        // tie give insufficient_sources, and three give web_majority_in_tier.
        string r = webResult.WinningTier == 4 ? "web_fallback_to_t4"
            : (webResult.TierSize < 3 && !webResult.Tied) ? "insufficient_sources"
            : (webResult.Tied ? "web_tier_tied" : "web_majority_in_tier");
        return new ConflictResolution(field, designator, webResult.Winner, "web_majority", r,
            webResult.WinningTier, webResult.WinningTierName, webResult.Tied, evidence);
    }

    // --- internals ----------------------------------------------------------

    private static string Netloc(string url)
    {
        try
        {
            // A bare host like "ti.com/x" would not parse with a host part, so a scheme is
            // prepended first.
            var u = new Uri(url.Contains("://") ? url : "https://" + url);
            // The path stands in as the host when parsing yields none.
            string host = string.IsNullOrEmpty(u.Host) ? u.AbsolutePath : u.Host;
            return host.ToLowerInvariant().TrimStart('.');
        }
        catch
        {
            // An unparsable URL is matched on its whole lower-cased text, so a suffix match can
            // still succeed.
            return url.ToLowerInvariant();
        }
    }

    private static bool Matches(string host, string pattern) =>
        host == pattern || host.EndsWith("." + pattern, StringComparison.Ordinal);

    /// <summary>Count tally with a deterministic tie-break: the winning value is the
    /// HIGHEST count, then the ordinally SMALLEST value at that count, independent of
    /// input order.</summary>
    private static (string? Winner, int Count, List<(string Value, int Count)> Tally) Majority(IReadOnlyList<string> values)
    {
        if (values.Count == 0)
        {
            return (null, 0, new List<(string, int)>());
        }
        var counts = values.GroupBy(v => v).Select(g => (Value: g.Key, Count: g.Count()))
            .OrderByDescending(x => x.Count)
            .ThenBy(x => x.Value, StringComparer.Ordinal) // lexicographically smallest first at equal counts
            .ToList();
        return (counts[0].Value, counts[0].Count, counts);
    }

    /// <summary>Walk the ranked ladder — T1 first, then each LOWER tier — and stop at the
    /// first tier that has any observation. Within that tier, manufacturer-matched
    /// observations are used if there are any; the winner is their Majority, and the
    /// result is tied when another value reaches the same count.</summary>
    private static WebResult WebWinner(IReadOnlyList<Observation> webObs)
    {
        for (int tier = 1; tier <= 4; tier++)
        {
            // Observations are grouped by their stored Tier, not by re-classifying their Source.
            var tierObs = webObs.Where(o => o.Tier == tier).ToList();
            if (tierObs.Count == 0)
            {
                continue;
            }
            // When any observation in the tier is manufacturer-matched, the others in that tier
            // are ignored for voting, even if they outnumber it.
            var rated = tierObs.Where(o => o.ManufacturerMatch).ToList();
            var (w, c, all) = Majority((rated.Count > 0 ? rated : tierObs).Select(o => o.Value).ToList());
            // A tie needs a second value at the winner's count. With values A, A, B, B the winner
            // is A (ordinal order) and tied is true. With A alone it is false.
            bool tied = c > 0 && all.Any(cc => cc.Count == c && cc.Value != w);
            return new WebResult(w, tier, TierNames[tier], tied, tierObs.Count);
        }
        return new WebResult(null, null, null, false, 0);
    }

    private readonly record struct WebResult(string? Winner, int? WinningTier, string? WinningTierName, bool Tied, int TierSize);
}
