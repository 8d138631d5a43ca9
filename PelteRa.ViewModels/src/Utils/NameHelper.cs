using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace PelteRa.ViewModels.Utils;

/// <summary>
/// Helps with name suggestions for requirements and other items
/// </summary>
public static class NameHelper
{
    /// <summary>
    /// Returns "<paramref name="baseName"/>" when neither it nor a numbered variant
    /// "<paramref name="baseName"/> (n)" is present in <paramref name="existingNames"/>,
    /// otherwise "<paramref name="baseName"/> (n)" with n one past the highest number in use (at least 2).
    /// </summary>
    /// <param name="baseName">The name to try first</param>
    /// <param name="existingNames">The names already in use</param>
    /// <returns>The suggested unused name</returns>
    public static string SuggestUniqueName(string baseName, IEnumerable<string> existingNames)
    {
        // The base name is escaped so characters like "(" or "." in it match literally. The
        // anchors stop longer names from matching, so "Req (3) copy" is not counted.
        var regex = new Regex($"^{Regex.Escape(baseName)}(?: \\((\\d+)\\))?$");
        // 0 means base name is free, n (n >= 2) means "<baseName> (n)" is the next one to try
        var next = 0;
        foreach (var name in existingNames)
        {
            var match = regex.Match(name);
            if (!match.Success) continue;
            var suffix = match.Groups[1].Value;
            if (suffix is null or { Length: 0 })
            {
                // A bare base name in use means the next suggestion is at least "(2)", never
                // "(1)".
                if (next < 2) next = 2;
            }
            else
            {
                // The digits are guaranteed by the pattern, but a suffix too large for an int
                // makes int.Parse throw.
                var suffixNumber = int.Parse(suffix);
                // The result is one past the highest number, not the first gap. With "A", "A (2)"
                // and "A (5)" present, it returns "A (6)".
                if (next <= suffixNumber) next = suffixNumber + 1;
            }
        }
        return next > 0 ? $"{baseName} ({next})" : baseName;
    }
}
