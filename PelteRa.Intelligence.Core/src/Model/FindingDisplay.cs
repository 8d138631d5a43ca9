/*
 * Builds a readable title for a finding. It uses the trimmed Title when there is one; otherwise it
 * takes the description's first sentence with whitespace collapsed and a trailing period dropped,
 * shortening anything over 160 characters with an ellipsis.
 */
using System.Text.RegularExpressions;

namespace PelteRa.Intelligence.Core.Model;

public static class FindingDisplay
{
    public const int MaxDerivedTitleLength = 160;
    /// <summary>
    /// A terminator ending within the first 45 characters does not close the sentence, so in "Fix.
    /// Details follow…" the word "Fix" is not taken alone.
    /// </summary>
    private const int MinTitleLength = 45;

    private static readonly Regex s_whitespace = new("\\s+", RegexOptions.Compiled);

    public static string DisplayTitle(this CanonicalFinding finding)
    {
        if (finding is null)
        {
            throw new ArgumentNullException(nameof(finding));
        }

        if (string.IsNullOrWhiteSpace(finding.Title))
        {
            // Returns an empty string rather than null when neither title nor description is
            // usable.
            return TitleFromDescription(finding.CanonicalDescription) ?? string.Empty;
        }

        return finding.Title.Trim();
    }

    public static string? TitleFromDescription(string? description)
    {
        if (string.IsNullOrWhiteSpace(description))
        {
            return null;
        }

        string flat = s_whitespace.Replace(description.Trim(), " ");
        string sentence = FirstSentence(flat);
        if (sentence.Length == 0)
        {
            return null;
        }

        if (sentence.EndsWith(".", StringComparison.Ordinal))
        {
            // Only one trailing period is removed; "!" and "?" stay.
            sentence = sentence[..^1].TrimEnd();
        }

        return sentence.Length <= MaxDerivedTitleLength
            ? sentence
            : Ellipsise(sentence);
    }

    private static string FirstSentence(string text)
    {
        for (int i = 0; i < text.Length; i++)
        {
            bool isTerminator = text[i] is '.' or '!' or '?';
            // A terminator counts only before whitespace or at the end, so the dots inside "1.2.3"
            // do not split the text.
            if (isTerminator && (i + 1 >= text.Length || char.IsWhiteSpace(text[i + 1])))
            {
                if (i + 1 >= MinTitleLength)
                {
                    return text[..(i + 1)];
                }
            }
        }

        // With no qualifying terminator, the whole flattened text is the sentence.
        return text;
    }

    private static string Ellipsise(string sentence)
    {
        string prefix = sentence[..MaxDerivedTitleLength];
        int lastSpace = prefix.LastIndexOf(' ');
        // The cut moves back to the last space only when that keeps more than 80 characters;
        // otherwise it is a hard cut at 160. For example, a 200-character sentence whose last
        // space in the prefix is at 150 yields those 150 characters, with trailing punctuation
        // trimmed, plus "…".
        if (lastSpace > 80)
        {
            prefix = prefix[..lastSpace];
        }

        return prefix.TrimEnd(' ', ',', ';', ':', '-') + "…";
    }
}
