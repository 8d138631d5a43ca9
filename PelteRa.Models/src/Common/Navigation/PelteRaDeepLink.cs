using System.Diagnostics.CodeAnalysis;
using PelteRa.Models.Common.RichText;


namespace PelteRa.Models.Common.Navigation
{
    /// <summary>
    /// A parsed peltera:// deep link: which document, and optionally which item in it,
    /// to open, with an optional project hint.
    /// </summary>
    /// <param name="DocumentId">Target document identifier</param>
    /// <param name="ItemId">
    /// Target item identifier, or null for a link to the document itself
    /// </param>
    /// <param name="ProjectName">
    /// Project hint, or null if lacking, meaning current project
    /// </param>
    public sealed record PelteRaDeepLink(Guid DocumentId, Guid? ItemId, string? ProjectName)
    {
        #region Structural constants

        /// <summary>
        /// The deep link URI scheme.
        /// </summary>
        public const string SCHEME = "peltera";

        /// <summary>
        /// Optional query parameter name holding the project hint (the project to open when
        /// the deep-linked element is not found in the current project) to follow.
        /// </summary>
        public const string PROJECT_PARAMETER = "project";

        #endregion


        #region Public methods

        /// <summary>
        /// Indicates whether the specified target string is a peltera:// URI (nothing
        /// else is checked).
        /// </summary>
        public static bool IsDeepLink([NotNullWhen(true)] string? uri) =>
            RichTextHyperlinkTarget.IsProjectTarget(uri);

        /// <summary>
        /// Attempts to parse the specified target string as a deep link.
        /// </summary>
        /// <returns>Whether the target is a well-formed deep link</returns>
        public static bool TryParse(string? uri, [NotNullWhen(true)] out PelteRaDeepLink? link)
        {
            link = null;
            if (uri == null)
                return false;

            string trimmed = uri.Trim().Trim('"');

            if (!RichTextHyperlinkTarget.TryParse(trimmed, out Guid documentId, out Guid? itemId))
                return false;

            // The project hint is read from the same trimmed string, and any query without the
            // project key is ignored.
            link = new PelteRaDeepLink(documentId, itemId, ProjectHint(trimmed));
            return true;
        }

        /// <summary>
        /// Builds a peltera:// URI pointing to the specified document.
        /// </summary>
        /// <param name="documentId">Target document identifier</param>
        /// <param name="projectName">
        /// Optional project name, to open this one when the target is not found in the
        /// current project
        /// </param>
        public static string ForDocument(Guid documentId, string? projectName = null) =>
            WithProject(RichTextHyperlinkTarget.ForDocument(documentId), projectName);

        /// <summary>
        /// Builds a peltera:// URI pointing to the specified item in the specified document.
        /// </summary>
        /// <param name="documentId">Target document identifier</param>
        /// <param name="itemId">Target item identifier in the document</param>
        /// <param name="projectName">
        /// Optional project name, to open this one when the target is not found in the
        /// current project
        /// </param>
        public static string ForItem(Guid documentId, Guid itemId, string? projectName = null) =>
            WithProject(RichTextHyperlinkTarget.ForItem(documentId, itemId), projectName);

        /// <summary>
        /// The deep link's peltera:// target string, including the project hint if any.
        /// </summary>
        public string ToUri() =>
            ItemId == null ? ForDocument(DocumentId, ProjectName) : ForItem(DocumentId, ItemId.Value, ProjectName);

        /// <summary>
        /// Converts a recognized peltera:// target to its web form, for use outside the
        /// application (mail, chat, browser): the web base followed by "#" and the target rest
        /// (same document/item and optional project parameters). Returns the target unchanged
        /// if it is not a deep link, or if the web base is not configured.
        /// </summary>
        public static string ToWebLink(string? uri, string? webBase)
        {
            // The input is returned unchanged when it cannot be converted, including null; the
            // null-forgiving operator only quiets the compiler here.
            if (string.IsNullOrWhiteSpace(webBase) || !IsDeepLink(uri))
                return uri!;

            // Trailing '/' and '#' are removed so that exactly one '#' comes before the target
            // rest.
            string trimmedWebBase = webBase.Trim().TrimEnd('/', '#');

            if (!trimmedWebBase.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !trimmedWebBase.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // A base without a scheme is given https.
                trimmedWebBase = "https://" + trimmedWebBase;
            }

            // rest after "peltera://": the documentId and optional query parameters
            return trimmedWebBase + "#" + uri![(SCHEME.Length + 3)..];
        }

        #endregion


        #region Private methods

        private static string WithProject(string target, string? projectName)
        {
            // A blank project name adds no query. The name is trimmed and escaped, so "My Proj"
            // becomes "?project=My%20Proj".
            return !String.IsNullOrWhiteSpace(projectName) ?
                $"{target}?{PROJECT_PARAMETER}={Uri.EscapeDataString(projectName.Trim())}" :
                target;
        }

        private static string? ProjectHint(string uri)
        {
            int queryStart = uri.IndexOf('?');
            if (queryStart < 0)
                return null;

            foreach (string part in uri[(queryStart + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int equal = part.IndexOf('=');

                // The key is matched ignoring case, and a bare "project" with no '=' is skipped.
                // The first match wins.
                if ((equal < 0 ? part : part[..equal]).Equals(PROJECT_PARAMETER,
                    StringComparison.OrdinalIgnoreCase) && equal >= 0)
                {
                    // '+' is read as a space, as in form encoding, and a value left blank after
                    // trimming counts as no hint.
                    string value = Uri.UnescapeDataString(part[(equal + 1)..].Replace('+', ' ')).Trim();
                    return value.Length == 0 ? null : value;
                }
            }

            return null;
        }

        #endregion
    }
}
