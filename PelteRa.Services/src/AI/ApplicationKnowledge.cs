using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace PelteRa.Services.AI
{
    /// <summary>
    /// Application knowledge base for the chat feature, loaded from an embedded Markdown resource.
    ///
    /// Unlike skills (behaviour for one intent) this is meant for every chat turn, so it should
    /// stay compact: its token cost is paid on each message.
    /// </summary>
    public static class ApplicationKnowledge
    {
        /// <summary>Application version the document was reviewed against ("" when undeclared).</summary>
        public static string AppliesTo { get; }

        /// <summary>The knowledge text with its metadata header stripped.</summary>
        public static string Text { get; }

        /// <summary>
        /// Raw stays empty when the resource is missing or unreadable, which leaves both AppliesTo
        /// and Text empty and disables the knowledge block.
        /// </summary>
        static ApplicationKnowledge()
        {
            var raw = string.Empty;
            try
            {
                using var stream = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("PelteRa.Services.AI.Resources.ApplicationKnowledge.md");
                if (stream != null)
                {
                    using var reader = new StreamReader(stream);
                    raw = reader.ReadToEnd();
                }
            }
            catch
            {
                // Never let a packaging problem break the chat feature.
            }

            // Takes only a major or major.minor number; for example "applies-to: 3.2" gives "3.2".
            // With no match the group value is "".
            AppliesTo = Regex.Match(raw, @"applies-to:\s*([0-9]+(?:\.[0-9]+)?)").Groups[1].Value;
            // Strips every leading HTML comment block (the metadata header) and surrounding
            // whitespace; Singleline lets a comment span lines.
            Text = Regex.Replace(raw, @"\A(?:\s*<!--.*?-->)+\s*", string.Empty, RegexOptions.Singleline).Trim();
        }

        /// <summary>
        /// The system block for a chat turn, or an empty string when no knowledge is available.
        /// A major/minor mismatch between the document and the running application adds a
        /// reservation so the assistant presents details with the right caution.
        /// </summary>
        public static string BuildPromptBlock(string? runningVersion)
        {
            // No knowledge means no block at all, so nothing is added to the prompt.
            if (Text.Length == 0)
                return string.Empty;

            var mismatch = string.Empty;
            // The version check is skipped when either side is unknown.
            if (runningVersion != null && AppliesTo.Length > 0)
            {
                var runningMatch = Regex.Match(runningVersion, @"^([0-9]+(?:\.[0-9]+)?)");
                // A running version such as "3.2.7" starts with "3.2" and counts as matching;
                // "3.3.0" against "3.2" adds the note. The prefix test also treats "3.21" as
                // matching "3.2".
                if (runningMatch.Success && !runningVersion.StartsWith(AppliesTo, StringComparison.Ordinal)
                                         && runningMatch.Groups[1].Value != AppliesTo)
                {
                    mismatch = $"\nNOTE: this knowledge was reviewed against version {AppliesTo} but the running " +
                               $"application is {runningVersion}; details may have changed since, so present them " +
                               $"with that reservation when relevant.";
                }
            }

            return $"\n\n<application_knowledge applies_to=\"{AppliesTo}\">\n{Text}{mismatch}\n</application_knowledge>";
        }
    }
}
