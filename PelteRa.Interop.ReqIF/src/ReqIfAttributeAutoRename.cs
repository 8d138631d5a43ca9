namespace PelteRa.Interop.ReqIF;

using System.Text;

/// <summary>
/// Auto-rename of ReqIF import properties so that vendor/tool
/// specific attribute names map onto PelteRa's canonical requirement keys
/// (which the rest of the pipeline recognises). Matching is case-insensitive
/// and ignores whitespace / underscore / dash differences, so
/// "IE.Text", "DOORS.Text", "Text", "text" and "TEXT" all canonicalise to
/// "Contents" (the key the std.requirements extension uses for the
/// requirement body).
///
/// The function is a pure string transform; the existing reader keeps the
/// raw spec-attribute-value name untouched, so callers can decide where to
/// apply it.
/// </summary>
public static class ReqIfAttributeAutoRename
{
    /// <summary>Common tool / vendor prefixes to strip before canonicalising.</summary>
    private static readonly string[] TOOL_PREFIXES = ["ReqIF.", "DOORS.", "Doors.", "rm.", "IE."];

    /// <summary>Canonical key per normalised attribute name.</summary>
    private static readonly Dictionary<string, string> CANONICAL = new(StringComparer.Ordinal)
    {
        ["text"] = "Contents",
        ["description"] = "Contents",
        ["body"] = "Contents",
        ["chaptername"] = "Contents",
        ["heading"] = "Contents",
        ["foreignid"] = "ReqID",
        ["id"] = "ReqID",
        ["identifier"] = "ReqID",
        ["reqid"] = "ReqID",
        ["objectidentifier"] = "ReqID",
        ["puid"] = "ReqID",
        ["type"] = "Type",
        ["objecttype"] = "Type",
        ["category"] = "Category",
        ["status"] = "Status",
        ["priority"] = "Priority",
        ["owner"] = "Owner",
        ["createdby"] = "Created by",
        ["createdon"] = "Created on",
        ["modifiedby"] = "Modified by",
        ["modifiedon"] = "Modified on",
        ["comment"] = "Comment",
        ["comments"] = "Comment",
        ["rationale"] = "Rationale",
        ["safetyrelevant"] = "Safety Relevant",
    };

    /// <summary>
    /// Suggest a canonical key for a source attribute name. Returns the
    /// spaced-out name when no canonical mapping is known.
    /// </summary>
    public static string Suggest(string sourceName)
    {
        var name = sourceName.Trim();

        // Strip a leading tool prefix (case-insensitive).
        foreach (var prefix in TOOL_PREFIXES)
        {
            if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && name.Length > prefix.Length)
            {
                name = name[prefix.Length..];
                break;
            }
        }

        // Normalise (drop whitespace / underscores / dashes, lowercase).
        var normalised = name
            .Replace(" ", "")
            .Replace("_", "")
            .Replace("-", "")
            .ToLowerInvariant();

        if (CANONICAL.TryGetValue(normalised, out var canonical))
        {
            return canonical;
        }

        // Otherwise, return a space-separated version of the source name with
        // capitalised words and no punctuation, e.g. "risk-level" -> "Risk Level".
        return SpaceOut(name);
    }

    private static string SpaceOut(string name)
    {
        var sb = new StringBuilder(name.Length + 8);
        var upperNext = true;
        for (var i = 0; i < name.Length; i++)
        {
            var ch = name[i];
            if (ch is '-' or '_' or '.')
            {
                if (sb.Length > 0 && sb[^1] != ' ')
                {
                    sb.Append(' ');
                }
                upperNext = true;
                continue;
            }
            if (char.IsUpper(ch) && i > 0 && char.IsLower(name[i - 1]))
            {
                sb.Append(' ');
                upperNext = true;
            }
            sb.Append(upperNext ? char.ToUpperInvariant(ch) : ch);
            upperNext = ch == ' ';
        }
        var result = sb.ToString().Trim();
        return string.IsNullOrEmpty(result) ? name : result;
    }
}
