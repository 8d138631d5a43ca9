using System.Globalization;
using PelteRa.Intelligence.Core.Model;

namespace PelteRa.Intelligence.Core.Versioning;

/// <summary>
/// Base for the comparer-backed schemes (go, pep440, deb, rpm, maven).
/// Subclasses supply TryCompare(a,b,out cmp); range evaluation is the shared logic:
/// <list type="bullet">
/// <item>introduced inclusive:   a &lt; intro -> Below, else InRange</item>
/// <item>fixed exclusive:        a &lt; fixed -> InRange, else Above</item>
/// <item>last-affected inclusive:a &lt;= last -> InRange, else Above</item>
/// </list>
/// An unparsable version resolves Unknown; an unparsable bound resolves Incomparable.
/// </summary>
public abstract class ComparerVersionScheme : IVersionScheme
{
    public abstract string Name { get; }

    /// <summary>Compare two versions; false when either is unparsable in this scheme.</summary>
    protected abstract bool TryCompare(string a, string b, out int cmp);

    /// <summary>
    /// Comparing a version with itself is only a parse check, so a scheme's TryCompare must fail
    /// exactly when an input cannot be parsed.
    /// </summary>
    public bool CanParse(string version) => TryCompare(version, version, out _);

    public VersionCompare Evaluate(string version, VersionRange range)
    {
        // Wildcard and unbounded ranges are reported as Unknown before the version is even parsed.
        if (range.Wildcard || range.Unbounded) return VersionCompare.Unknown;
        if (!CanParse(version)) return VersionCompare.Unknown;

        // introduced_version inclusive.
        string? intro = range.IntroducedInclusive;
        // A bound that is null or empty is skipped, so a range with no bounds at all falls through
        // to Unknown.
        if (!string.IsNullOrEmpty(intro))
        {
            // An unparsable bound yields Incomparable even when the version itself parsed, which
            // separates a bad range from a bad version.
            if (!TryCompare(version, intro, out int c)) return VersionCompare.Incomparable;
            if (c < 0) return VersionCompare.Below;
        }

        // fixed_version exclusive.
        string? fixedExcl = range.FixedExclusive;
        // When a fixed bound is present, the last-affected bound is never consulted.
        if (!string.IsNullOrEmpty(fixedExcl))
        {
            if (!TryCompare(version, fixedExcl, out int c)) return VersionCompare.Incomparable;
            // Equal to the fixed version counts as Above, because the fixed release is outside the
            // range.
            return c < 0 ? VersionCompare.InRange : VersionCompare.Above;
        }

        // last_affected_version inclusive.
        string? last = range.LastAffectedInclusive;
        if (!string.IsNullOrEmpty(last))
        {
            if (!TryCompare(version, last, out int c)) return VersionCompare.Incomparable;
            // Equal to the last-affected version counts as InRange.
            return c <= 0 ? VersionCompare.InRange : VersionCompare.Above;
        }

        // Only an introduced bound: no fix is known yet, so every version from it on is affected.
        return string.IsNullOrEmpty(intro) ? VersionCompare.Unknown : VersionCompare.InRange;
    }
}

/// <summary>
/// Go semver: a "+incompatible" build suffix is stripped before comparing.
/// </summary>
public sealed class GoVersionScheme : ComparerVersionScheme
{
    public override string Name => "go";

    protected override bool TryCompare(string a, string b, out int cmp)
    {
        cmp = 0;
        // Both inputs are stripped, so "1.2.0+incompatible" and "1.2.0" compare as equal.
        if (!SemVerScheme.TryParse(Strip(a), out SemVerScheme.SemVer va)) return false;
        if (!SemVerScheme.TryParse(Strip(b), out SemVerScheme.SemVer vb)) return false;
        cmp = SemVerScheme.Compare(va, vb);
        return true;
    }

    private static string Strip(string v)
    {
        // The match is case-insensitive and drops everything from the suffix onward, not just the
        // suffix.
        int i = v.IndexOf("+incompatible", StringComparison.OrdinalIgnoreCase);
        return i >= 0 ? v.Substring(0, i) : v;
    }
}

/// <summary>
/// PEP 440: [epoch "!"] release [prerelease] [postrelease] [devrelease] [+local].
/// Pre-releases sort before the final release ("1.0a1 &lt; 1.0 &lt; 1.0.post1").
/// The local label (+...) is ignored.
/// </summary>
public sealed class Pep440VersionScheme : ComparerVersionScheme
{
    public override string Name => "pep440";

    private static readonly System.Text.RegularExpressions.Regex s_re = new(
        @"^\s*v?(?:(?<epoch>\d+)!)?(?<rel>\d+(?:\.\d+)*)" +
        @"(?:[-_.]?(?<prek>a|b|c|rc|alpha|beta|pre|preview)[-_.]?(?<pren>\d*))?" +
        @"(?:[-_.]?(?:post|rev|r)[-_.]?(?<post>\d*)|-(?<postimplicit>\d+))?" +
        @"(?:[-_.]?dev[-_.]?(?<dev>\d*))?(?:\+[a-z0-9._-]+)?\s*$",
        System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    protected override bool TryCompare(string a, string b, out int cmp)
    {
        cmp = 0;
        // When either side fails to parse, the result is false and cmp stays 0.
        if (!TryParse(a, out Pep va) || !TryParse(b, out Pep vb)) return false;
        cmp = Pep.Compare(va, vb);
        return true;
    }

    private readonly record struct Pep(int Epoch, IReadOnlyList<int> Release, long PreKey, long PostKey, long DevKey)
    {
        public static int Compare(Pep a, Pep b)
        {
            // The epoch outranks the release, so "1!0.1" sorts after "9.9".
            int c = a.Epoch.CompareTo(b.Epoch);
            if (c != 0) return c;
            int n = Math.Max(a.Release.Count, b.Release.Count);
            for (int i = 0; i < n; i++)
            {
                int x = i < a.Release.Count ? a.Release[i] : 0;   // 1.0 == 1.0.0
                int y = i < b.Release.Count ? b.Release[i] : 0;
                c = x.CompareTo(y);
                if (c != 0) return c;
            }
            // The key order pre, then post, then dev, together with the sentinels set in TryParse,
            // gives dev < pre < final < post. For example, 1.0.dev1 has pre = MIN, which sorts
            // below 1.0a1 with pre = 0*1e6+1.
            c = a.PreKey.CompareTo(b.PreKey);
            if (c != 0) return c;
            c = a.PostKey.CompareTo(b.PostKey);
            if (c != 0) return c;
            return a.DevKey.CompareTo(b.DevKey);
        }
    }

    private static bool TryParse(string text, out Pep v)
    {
        v = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var m = s_re.Match(text);
        if (!m.Success) return false;

        // int.Parse throws on an epoch that overflows int, rather than returning false.
        int epoch = m.Groups["epoch"].Success ? int.Parse(m.Groups["epoch"].Value, CultureInfo.InvariantCulture) : 0;

        string[] parts = m.Groups["rel"].Value.Split('.');
        var release = new int[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            // A release segment too large for int is rejected here instead of throwing.
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out release[i])) return false;
        }

        // Encode the (possibly absent) pre/post/dev segments as lexicographically
        // ordered int64 keys (PEP 440 ordering, integer only). The sentinels make
        // dev < pre < final < post hold:
        //   base (no pre/post/dev): pre = +inf, post = -inf, dev = +inf
        //   .postN:                 pre = +inf, post = N,     dev = +inf
        //   pre segment:            pre = pre-rank*1e6 + n, post = MIN, dev = +inf
        //   .devN:                  pre = -inf, post = -inf,  dev = n
        bool hasPre = m.Groups["prek"].Success;
        bool hasPost = m.Groups["post"].Success || m.Groups["postimplicit"].Success;
        bool hasDev = m.Groups["dev"].Success;

        // A pre-release number of one million or more spills into the next rank: rc1000000 has the
        // same key as an unknown rank with 0. For example, b2 gives 1*1e6+2 = 1000002.
        long preKey = hasPre ? PreRank(m.Groups["prek"].Value) * 1_000_000L + Num(m.Groups["pren"].Value)
                             : !hasPost && hasDev ? long.MinValue                      // .devN sorts before the release
                             : long.MaxValue;                                          // base release / .postN: no pre

        long postKey = hasPost ? Num(m.Groups["post"].Success ? m.Groups["post"].Value : m.Groups["postimplicit"].Value)
                              : long.MinValue;                                         // no post sorts before .postN

        // "1.0.dev" with no number reads as dev 0. A missing dev segment gets the maximum key, so
        // the release without a dev segment sorts after all of its dev builds.
        long devKey = hasDev ? Num(m.Groups["dev"].Value) : long.MaxValue;             // no dev: base release
        v = new Pep(epoch, release, preKey, postKey, devKey);
        return true;
    }

    /// <summary>
    /// An empty number, such as "1.0a" or ".post", counts as 0. A number too big for long makes
    /// long.Parse throw.
    /// </summary>
    private static long Num(string? s) => string.IsNullOrEmpty(s) ? 0L : long.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>
    /// Unrecognised kinds rank 3. The regex only admits the kinds listed, so 3 is not reached
    /// through TryParse.
    /// </summary>
    private static long PreRank(string kind) => kind.ToLowerInvariant() switch
    {
        "a" or "alpha" => 0,
        "b" or "beta" => 1,
        "c" or "rc" or "pre" or "preview" => 2,
        _ => 3,
    };
}

/// <summary>
/// Debian dpkg vercmp: optional epoch "N:", upstream, optional "-revision".
/// Within a field the rule is: alternating non-digit and digit runs, digit runs
/// compared numerically; in non-digit runs '~' sorts before everything (including
/// the empty string) and letters sort before all other non-letters; ordering is
/// by character code. A missing revision is "0".
/// </summary>
public sealed class DebianVersionScheme : ComparerVersionScheme
{
    public override string Name => "deb";

    protected override bool TryCompare(string a, string b, out int cmp)
    {
        cmp = 0;
        if (!Split(a, out int ea, out string ua, out string ra)) return false;
        if (!Split(b, out int eb, out string ub, out string rb)) return false;

        // When the epoch is equal, the comparison moves on to upstream and then revision. Each
        // step returns true as soon as a difference is found.
        cmp = ea.CompareTo(eb);                 // compared numerically, never as text
        if (cmp != 0) return true;
        cmp = VerCmp(ua, ub);
        if (cmp != 0) return true;
        cmp = VerCmp(ra, rb);
        return true;
    }

    private static bool Split(string v, out int epoch, out string upstream, out string revision)
    {
        epoch = 0;
        upstream = string.Empty;
        revision = string.Empty;
        if (string.IsNullOrWhiteSpace(v)) return false;
        string s = v.Trim();

        // Only the first colon marks the epoch, so any later colon stays in the upstream part.
        int colon = s.IndexOf(':');
        if (colon >= 0)
        {
            // The epoch must be plain digits with no sign or spaces, or the whole version is
            // unparsable.
            if (!int.TryParse(s[..colon], NumberStyles.None, CultureInfo.InvariantCulture, out epoch)) return false;
            s = s[(colon + 1)..];
        }

        // The last hyphen splits off the revision, so "1.2-3-4" has upstream "1.2-3" and revision
        // "4".
        int dash = s.LastIndexOf('-');
        if (dash >= 0)
        {
            upstream = s[..dash];
            revision = s[(dash + 1)..];
        }
        else
        {
            upstream = s;
            revision = "0";
        }
        return true;
    }

    private static int VerCmp(string a, string b)
    {
        int x = 0, y = 0;
        while (x < a.Length || y < b.Length)
        {
            while ((x < a.Length && !char.IsDigit(a[x])) || (y < b.Length && !char.IsDigit(b[y])))
            {
                // A string that has run out, or has reached a digit, contributes 0 here. This
                // places '~' (-1) before the end, and the end before any letter.
                int first = x < a.Length && !char.IsDigit(a[x]) ? Order(a[x]) : 0;
                int second = y < b.Length && !char.IsDigit(b[y]) ? Order(b[y]) : 0;
                if (first != second) return first - second;
                // Both indices advance together, even when one side has already left its non-digit
                // run.
                x++; y++;
            }

            while (x < a.Length && a[x] == '0') x++;
            while (y < b.Length && b[y] == '0') y++;

            // Digit runs are compared after skipping leading zeros. The first differing digit only
            // decides the result when both runs have the same length.
            int firstDiff = 0;
            while (x < a.Length && y < b.Length && char.IsDigit(a[x]) && char.IsDigit(b[y]))
            {
                if (firstDiff == 0) firstDiff = a[x] - b[y];
                x++; y++;
            }
            // The side with the longer remaining digit run is the larger number, for example 10 >
            // 9.
            if (x < a.Length && char.IsDigit(a[x])) return 1;
            if (y < b.Length && char.IsDigit(b[y])) return -1;
            if (firstDiff != 0) return firstDiff;
        }
        return 0;
    }

    private static int Order(char c)
    {
        if (c == '~') return -1;
        if (char.IsLetter(c)) return c;
        // Non-letters are moved above every letter code, so 'a' < '+'.
        return c + 256;
    }
}

/// <summary>
/// RPM version comparison (rpmvercmp partial port). Letter runs and digit runs
/// alternate (separators are skipped); digit runs compare by length after dropping
/// leading zeros, then ordinally; a leading "~" sorts before everything.
/// </summary>
public sealed class RpmVersionScheme : ComparerVersionScheme
{
    public override string Name => "rpm";

    protected override bool TryCompare(string a, string b, out int cmp)
    {
        cmp = 0;
        // Only null, empty or whitespace input fails. Every other string compares.
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        cmp = VerCmp(a.Trim(), b.Trim());
        return true;
    }

    private static int VerCmp(string a, string b)
    {
        int i = 0, j = 0;
        while (i < a.Length || j < b.Length)
        {
            bool tilde1 = i < a.Length && a[i] == '~';
            bool tilde2 = j < b.Length && b[j] == '~';
            // When both sides have '~' they consume it together. When only one side has it, that
            // side is older, so "1.0~rc1" < "1.0".
            if (tilde1 || tilde2)
            {
                if (tilde1 && !tilde2) return -1;     // '~' < empty / anything else
                if (!tilde1 && tilde2) return 1;
                i++; j++;
                continue;
            }

            while (i < a.Length && !IsAlnum(a[i])) i++;
            while (j < b.Length && !IsAlnum(b[j])) j++;
            // Running out of characters ends the loop, and the remainder and tilde checks after
            // the loop decide the result.
            if (i >= a.Length || j >= b.Length) break;   // either exhausted

            bool numeric = char.IsDigit(a[i]);
            int ia = i, jb = j;
            if (numeric)
            {
                while (i < a.Length && char.IsDigit(a[i])) i++;
                while (j < b.Length && char.IsDigit(b[j])) j++;
            }
            else
            {
                while (i < a.Length && char.IsLetter(a[i])) i++;
                while (j < b.Length && char.IsLetter(b[j])) j++;
            }

            string sa = a[ia..i], sb = b[jb..j];
            // A non-empty sa with an empty sb means b's segment is of the other kind.
            if (sb.Length == 0)
            {
                // Mismatched segment kind: the numeric one is the newer version.
                return numeric ? 1 : -1;
            }

            if (numeric)
            {
                // Drop leading zeros, then longer digit run wins, then string.
                string ra = sa.TrimStart('0'), rb = sb.TrimStart('0');
                // After leading zeros are dropped, the longer run is the larger number, so "010"
                // equals "10" and is less than "100".
                if (ra.Length != rb.Length) return ra.Length - rb.Length;
                int d = string.CompareOrdinal(ra, rb);
                if (d != 0) return d;
            }
            else
            {
                int d = string.CompareOrdinal(sa, sb);
                if (d != 0) return d;
            }
        }

        // A leftover '~' can only be reached through the break. The side that has it ranks higher
        // here.
        if (i < a.Length && a[i] == '~') return 1;
        if (j < b.Length && b[j] == '~') return -1;
        bool moreA = i < a.Length, moreB = j < b.Length;
        if (moreA != moreB) return moreA ? 1 : -1;       // the longer remainder wins
        return 0;
    }

    private static bool IsAlnum(char c) => char.IsLetterOrDigit(c);
}

/// <summary>
/// Maven ComparableVersion (approximation): dot/hyphen/underscore separated items,
/// with digit/letter changes also splitting. Item vs absent: a number compares
/// against 0; a string compares its qualifier rank against the release rank
/// (alpha, beta, milestone, rc, snapshot are lesser; final, ga, release, "" are
/// equal; sp and unknown qualifiers are greater). Two strings compare by rank,
/// then ordinally; a number is greater than a string.
/// </summary>
public sealed class MavenVersionScheme : ComparerVersionScheme
{
    public override string Name => "maven";

    // Absent items read as the release rank.
    private const long ReleaseRank = 5L;

    protected override bool TryCompare(string a, string b, out int cmp)
    {
        cmp = 0;
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        // Whitespace-only input fails. Any other string tokenizes, so Maven never reports
        // unparsable for a non-blank version.
        cmp = Compare(Tokenize(a), Tokenize(b));
        return true;
    }

    private static List<object> Tokenize(string version)
    {
        var tokens = new List<object>();
        var sb = new System.Text.StringBuilder();
        bool? digitRun = null;

        void Flush()
        {
            if (sb.Length == 0) return;
            string s = sb.ToString();
            // long.Parse throws when a digit run is longer than long can hold.
            tokens.Add(digitRun == true ? (object)long.Parse(s, CultureInfo.InvariantCulture) : s.ToLowerInvariant());
            sb.Clear();
        }

        string v = version.Trim();
        foreach (char c in v)
        {
            bool sep = c == '-' || c == '.' || c == '_';
            // Separators only end the current token. Repeated separators add no empty tokens, so
            // "1..2" equals "1.2".
            if (sep) { Flush(); digitRun = null; continue; }

            bool digit = char.IsDigit(c);
            // A change between digit and non-digit starts a new token, so "1rc2" becomes 1, "rc",
            // 2.
            if (digitRun != null && digit != digitRun) Flush();
            digitRun = digit;
            sb.Append(c);
        }
        Flush();
        return tokens;
    }

    private static int Compare(List<object> a, List<object> b)
    {
        int n = Math.Max(a.Count, b.Count);
        for (int i = 0; i < n; i++)
        {
            var x = i < a.Count ? a[i] : null!;
            var y = i < b.Count ? b[i] : null!;
            int c = CompareItem(x, y);
            if (c != 0) return c;
        }
        return 0;
    }

    private static int CompareItem(object? a, object? b)
    {
        if (a is null && b is null) return 0;
        // The sign is flipped because the present item is on the right-hand side.
        if (a is null) return -PresentVsAbsent(b!);
        if (b is null) return PresentVsAbsent(a);

        if (a is long x && b is long y) return x.CompareTo(y);

        if (a is string sa && b is string sb)
        {
            long ka = QualifierRankKey(sa), kb = QualifierRankKey(sb);
            if (ka != kb) return ka.CompareTo(kb);
            // Unknown qualifiers share rank 7, so they fall back to ordinal order among
            // themselves.
            return string.CompareOrdinal(sa, sb);
        }

        // number vs string: the number is newer
        return a is long ? 1 : -1;
    }

    private static int PresentVsAbsent(object item)
    {
        if (item is long n) return n.CompareTo(0L);        // absent reads as 0
        // For example, "1.0-rc" vs "1.0": "rc" ranks 3 against 5, so the rc is older. "1.0-sp"
        // ranks 6 and is newer.
        return QualifierRankKey((string)item).CompareTo(ReleaseRank);
    }

    private static long QualifierRankKey(string q) => q switch
    {
        "alpha" or "a" => 0,
        "beta" or "b" => 1,
        "milestone" or "m" => 2,
        "rc" or "cr" => 3,
        "snapshot" => 4,
        "final" or "ga" or "release" or "" => ReleaseRank,
        "sp" => 6,
        _ => 7,
    };
}
