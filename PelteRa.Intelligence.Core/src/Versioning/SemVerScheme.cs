using System.Globalization;
using PelteRa.Intelligence.Core.Model;

namespace PelteRa.Intelligence.Core.Versioning;

/// <summary>
/// Semantic Versioning 2.0.0 (npm, crates.io, NuGet, Packagist, ...; Go builds on it):
/// MAJOR.MINOR.PATCH[-pre.release][+build], one leading "v" tolerated.
/// <list type="bullet">
/// <item>a pre-release sorts before its release ("1.0.0-rc.1 &lt; 1.0.0")</item>
/// <item>pre-release identifiers compare numerically when both are digits, else ordinally;
/// digits sort before letters, and a shorter list of equal identifiers sorts first</item>
/// <item>build metadata (+...) is ignored</item>
/// </list>
/// </summary>
public sealed class SemVerScheme : ComparerVersionScheme
{
    public override string Name => "semver";

    /// <summary>One parsed version; PreRelease is empty for a release.</summary>
    public readonly record struct SemVer(long Major, long Minor, long Patch, IReadOnlyList<string> PreRelease);

    protected override bool TryCompare(string a, string b, out int cmp)
    {
        cmp = 0;
        if (!TryParse(a, out SemVer va) || !TryParse(b, out SemVer vb)) return false;
        cmp = Compare(va, vb);
        return true;
    }

    /// <summary>False for anything but exactly three numeric core parts and well-formed identifiers.</summary>
    public static bool TryParse(string? text, out SemVer version)
    {
        version = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        string t = text.Trim();
        if (t.StartsWith("v", StringComparison.OrdinalIgnoreCase)) t = t.Substring(1);

        int plus = t.IndexOf('+');
        if (plus >= 0) t = t.Substring(0, plus);

        // The first hyphen starts the pre-release; later hyphens belong to its identifiers.
        string[] pre = Array.Empty<string>();
        int dash = t.IndexOf('-');
        if (dash >= 0)
        {
            pre = t.Substring(dash + 1).Split('.');
            t = t.Substring(0, dash);
            if (pre.Any(p => p.Length == 0 || !p.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'))) return false;
        }

        string[] core = t.Split('.');
        if (core.Length != 3) return false;
        var n = new long[3];
        for (int i = 0; i < 3; i++)
        {
            if (!long.TryParse(core[i], NumberStyles.None, CultureInfo.InvariantCulture, out n[i])) return false;
        }

        version = new SemVer(n[0], n[1], n[2], pre);
        return true;
    }

    public static int Compare(SemVer a, SemVer b)
    {
        int c = a.Major.CompareTo(b.Major);
        if (c != 0) return c;
        c = a.Minor.CompareTo(b.Minor);
        if (c != 0) return c;
        c = a.Patch.CompareTo(b.Patch);
        if (c != 0) return c;

        IReadOnlyList<string> pa = a.PreRelease ?? Array.Empty<string>(), pb = b.PreRelease ?? Array.Empty<string>();
        // A release outranks any of its pre-releases.
        if (pa.Count == 0 || pb.Count == 0) return pb.Count.CompareTo(pa.Count);
        for (int i = 0; i < Math.Min(pa.Count, pb.Count); i++)
        {
            bool na = long.TryParse(pa[i], NumberStyles.None, CultureInfo.InvariantCulture, out long xa);
            bool nb = long.TryParse(pb[i], NumberStyles.None, CultureInfo.InvariantCulture, out long xb);
            c = na && nb ? xa.CompareTo(xb) : na ? -1 : nb ? 1 : string.CompareOrdinal(pa[i], pb[i]);
            if (c != 0) return Math.Sign(c);
        }
        return pa.Count.CompareTo(pb.Count);
    }
}
