using System.Text.RegularExpressions;
using PelteRa.Intelligence.Core.Model;

namespace PelteRa.Intelligence.Core.Versioning;

/// <summary>
/// A deliberate interim version scheme that parses dotted numeric versions and
/// compares them segment by segment. It is the conservative fallback until a
/// real ecosystem scheme applies. NOT a comparator for unknown / non-numeric versions.
/// </summary>
public sealed class GenericVersionScheme : IVersionScheme
{
    public string Name => "generic";

    /// <summary>True only if the version is a dotted sequence of non-negative integers.</summary>
    public bool CanParse(string version) => TryParse(version, out _);

    /// <summary>
    /// Evaluate <paramref name="version"/> against <paramref name="range"/>.
    /// Lower bound: <c>introducedVersion</c> is INCLUSIVE.
    /// Upper bound: <c>fixedVersion</c> is EXCLUSIVE; <c>lastAffectedVersion</c> is INCLUSIVE.
    /// </summary>
    public VersionCompare Evaluate(string version, VersionRange range)
    {
        // This follows the same shared rules as ComparerVersionScheme.Evaluate, but with the
        // strict dotted-numeric parser.
        if (range.Wildcard || range.Unbounded) return VersionCompare.Unknown;
        if (!TryParse(version, out var v)) return VersionCompare.Unknown;

        string? intro = range.IntroducedInclusive;
        if (!string.IsNullOrEmpty(intro))
        {
            // A bound such as "1.2.0-beta" is not dotted-numeric, so it yields Incomparable
            // instead of being approximated.
            if (!TryParse(intro, out var i)) return VersionCompare.Incomparable;
            if (Compare(v, i) < 0) return VersionCompare.Below;          // inclusive lower bound
        }

        string? fixedExcl = range.FixedExclusive;
        if (!string.IsNullOrEmpty(fixedExcl))
        {
            if (!TryParse(fixedExcl, out var f)) return VersionCompare.Incomparable;
            // When a fixed bound exists, the last-affected bound is ignored. Equal to the fixed
            // version counts as Above.
            return Compare(v, f) < 0 ? VersionCompare.InRange : VersionCompare.Above;
        }

        string? last = range.LastAffectedInclusive;
        if (!string.IsNullOrEmpty(last))
        {
            if (!TryParse(last, out var l)) return VersionCompare.Incomparable;
            return Compare(v, l) <= 0 ? VersionCompare.InRange : VersionCompare.Above;
        }

        // Only an introduced bound: no fix is known yet, so every version from it on is affected.
        return string.IsNullOrEmpty(intro) ? VersionCompare.Unknown : VersionCompare.InRange;
    }

    // ---------- internals ----------

    public GenericVersionScheme()
    {
    }

    // Strict dotted-numeric form: one or more groups of digits separated by dots.
    private static readonly Regex s_numeric = new(@"^\d+(\.\d+)*$", RegexOptions.Compiled);

    /// <summary>
    /// Parse a dotted-numeric version into its numeric segments. Returns false for
    /// null, whitespace, or any non-numeric form (incl. semver suffixes).
    /// </summary>
    internal static bool TryParse(string? text, out IReadOnlyList<long> parts)
    {
        parts = Array.Empty<long>();
        if (string.IsNullOrWhiteSpace(text)) return false;

        // Tolerate a leading 'v'.
        string t = text.Trim();
        // Only one leading 'v' or 'V' is removed. It is removed after trimming, so " v1.2 "
        // parses.
        if (t.StartsWith("v", StringComparison.OrdinalIgnoreCase)) t = t.Substring(1);

        // This rejects signs, empty segments such as "1..2", and any trailing suffix.
        if (!s_numeric.IsMatch(t)) return false;

        string[] tokens = t.Split('.');
        var nums = new long[tokens.Length];
        for (int i = 0; i < tokens.Length; i++)
        {
            // Digits that overflow long make TryParse fail instead of throwing.
            if (!long.TryParse(tokens[i], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out nums[i]))
                return false;
        }
        parts = nums;
        return true;
    }

    /// <summary>
    /// Compare two parsed versions, zero-extending the shorter (1.0 == 1.0.0).
    /// Returns negative/zero/positive like IComparer.
    /// </summary>
    internal static int Compare(IReadOnlyList<long> a, IReadOnlyList<long> b)
    {
        int n = Math.Max(a.Count, b.Count);
        for (int i = 0; i < n; i++)
        {
            // Missing segments read as 0, so 1.2 equals 1.2.0 and is less than 1.2.0.1.
            long x = i < a.Count ? a[i] : 0;
            long y = i < b.Count ? b[i] : 0;
            int c = x.CompareTo(y);
            if (c != 0) return c;
        }
        return 0;
    }
}
