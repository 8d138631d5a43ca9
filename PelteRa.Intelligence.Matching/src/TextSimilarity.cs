/*
 * Scores two strings by the overlap of their token sets. Tokens are lowercase alphanumeric runs
 * longer than two characters, and an empty token set on either side scores 0.
 */
using System.Text.RegularExpressions;

namespace PelteRa.Intelligence.Matching;

/// <summary>Dependency-free token-set similarity (Jaccard) for fuzzy/semantic product matching.</summary>
public static class TextSimilarity
{
    /// <summary>Jaccard similarity over lowercase alphanumeric tokens of length &gt; 2; 0–1 (1 = identical token sets).</summary>
    public static double Jaccard(string a, string b)
    {
        var sa = Tokens(a);
        var sb = Tokens(b);
        if (sa.Count == 0 || sb.Count == 0)
        {
            return 0;
        }

        // Example: {openssl, crypto, library} and {openssl, toolkit} share 1 token; union = 3 + 2
        // − 1 = 4, giving 0.25.
        var inter = sa.Count(sb.Contains);
        var union = sa.Count + sb.Count - inter;
        return union == 0 ? 0 : (double)inter / union;
    }

    public static HashSet<string> Tokens(string? text)
    {
        var t = new HashSet<string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(text))
        {
            return t;
        }
        // Split can produce empty strings at the edges and short pieces like "1" from "1.1.1". The
        // length check drops both, so version numbers rarely count.
        foreach (var tok in Regex.Split(text.ToLowerInvariant(), "[^a-z0-9]+"))
        {
            if (tok.Length > 2)
            {
                t.Add(tok);
            }
        }
        return t;
    }
}
