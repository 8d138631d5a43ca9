/*
 * Picks the pre-recorded demo prompt that best matches what the user typed, scoring each prompt by
 * the share of typed keywords found in its title and text, and recognizes the demo provider kind
 * by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelteRa.Services.AI;

public static class DemoHooks
{
    private static readonly char[] SEPARATORS = { ' ', '\t', '\n', '\r', ',', '.', ';', ':', '?', '!', '(', ')', '"', '\'', '-', '/', '*', '`' };
    /// <summary>
    /// Words checks this set only after lowercasing, so ordinal comparison is enough.
    /// </summary>
    private static readonly HashSet<string> STOPWORDS = new(StringComparer.Ordinal)
    {
        "the", "this", "that", "these", "those", "and", "for", "with", "from", "into", "how", "what", "does", "you", "your",
        "our", "are", "can", "was", "were", "has", "have", "its", "his", "her", "him", "she", "they", "them", "then", "than", "there",
        "here", "please", "give", "tell", "show", "make", "would", "about", "when", "where", "which", "who", "why", "all", "any",
        "some", "one", "two", "get", "got"
    };

    /// <summary>The demo banner text.</summary>
    public const string BANNER = "Demo mode: AI answers are pre-recorded and the assessment is sped up — a production assessment may take several minutes.";

    /// <summary>
    /// Minimum share of the typed keywords that a prompt must contain to count as a match.
    /// </summary>
    private const double MATCH_THRESHOLD = 0.6;

    public static Func<IReadOnlyList<DemoPrompt>>? Prompts { get; set; }

    /// <summary>
    /// Comparison ignores case, so "Demo" also matches, and a null kind gives false.
    /// </summary>
    public static bool IsDemo(string providerKind) =>
        string.Equals(providerKind, "demo", StringComparison.OrdinalIgnoreCase);

    public static DemoPrompt? Match(string typed, IReadOnlyList<DemoPrompt>? prompts)
    {
        if (prompts is null || prompts.Count == 0)
        {
            return null;
        }

        var typedWords = Words(typed ?? string.Empty);
        // Input made only of stopwords or short words yields no keywords and so no match, which
        // also avoids dividing by zero below.
        if (typedWords.Count == 0)
        {
            return null;
        }

        DemoPrompt? best = null;
        double bestScore = 0;
        foreach (var prompt in prompts)
        {
            var candidate = Words(prompt.Title + " " + prompt.Prompt);
            var overlap = typedWords.Count(candidate.Contains);
            // For example, "export the requirements to excel" keeps export, requirements and
            // excel, so two found gives 0.67 and passes, while one found gives 0.33.
            var score = (double)overlap / typedWords.Count;
            // The test is strictly greater, so on a tie the earlier prompt wins.
            if (score > bestScore)
            {
                bestScore = score;
                best = prompt;
            }
        }

        return bestScore >= MATCH_THRESHOLD ? best : null;
    }

    private static List<string> Words(string text) =>
        text.ToLowerInvariant()
            .Split(SEPARATORS, StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length > 2 && !STOPWORDS.Contains(w))
            .Distinct()
            .ToList();
}
