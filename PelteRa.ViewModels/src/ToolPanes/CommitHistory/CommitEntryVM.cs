using System;
using System.Collections.Generic;
using PelteRa.Services.Git;
using System.Diagnostics.CodeAnalysis;
using Utilities.DotNet.Observables;

namespace PelteRa.ViewModels.ToolPanes.CommitHistory
{
    /// <summary>
    /// Represents a single Git commit entry displayed in the Commit History panel.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class CommitEntryVM : ObservableObject
    {
        #region Properties

        private int m_filesChangedCount;
        private IReadOnlyList<ChangedFileInfo> m_changedFiles = [];

        /// <summary>
        /// Gets the date and time when the commit was made.
        /// </summary>
        public DateTimeOffset Date
        {
            get;
        }

        /// <summary>
        /// Gets the author name of the commit.
        /// </summary>
        public string Author
        {
            get;
        }

        /// <summary>
        /// Gets the author's email address.
        /// </summary>
        public string AuthorEmail
        {
            get;
        }

        /// <summary>
        /// Gets the commit type tag (e.g., FEATURE, FIX, MAINTENANCE) parsed from the message.
        /// </summary>
        public string CommitType
        {
            get;
        }

        /// <summary>
        /// Gets the first-line summary of the commit message.
        /// </summary>
        public string Summary
        {
            get;
        }

        /// <summary>
        /// Gets the number of files changed by this commit.
        /// </summary>
        public int FilesChangedCount
        {
            get => m_filesChangedCount;
            set
            {
                if (m_filesChangedCount == value)
                {
                    return;
                }

                m_filesChangedCount = value;
                OnPropertyChanged(nameof(FilesChangedCount));
            }
        }

        /// <summary>
        /// Gets the baseline tag associated with this commit, or empty string if none.
        /// </summary>
        public string BaselineTag
        {
            get;
        }

        /// <summary>
        /// Gets the short 7-character SHA-1 hash of the commit.
        /// </summary>
        public string ShortSha
        {
            get;
        }

        /// <summary>
        /// Gets the full 40-character SHA-1 hash of the commit.
        /// </summary>
        public string Sha
        {
            get;
        }

        /// <summary>
        /// Gets the full multi-line commit message.
        /// </summary>
        public string FullMessage
        {
            get;
        }

        /// <summary>
        /// Gets the parent commit SHA, or null if this is the first commit.
        /// </summary>
        public string? ParentSha
        {
            get;
        }

        /// <summary>
        /// Gets the short (7-char) parent SHA for display, or "—" if no parent.
        /// </summary>
        public string ParentShortSha => ParentSha != null && ParentSha.Length >= 7
            ? ParentSha[..7] : "—";

        /// <summary>
        /// Gets the related document path parsed from the structured commit message, or null.
        /// </summary>
        public string? RelatedDocumentPath
        {
            get;
        }

        /// <summary>
        /// Gets the related reference parsed from the structured commit message, or null.
        /// </summary>
        public string? RelatedReference
        {
            get;
        }

        /// <summary>
        /// Gets the motivation section from the structured commit message, or null.
        /// </summary>
        public string? Motivation
        {
            get;
        }

        /// <summary>
        /// Gets the changes section from the structured commit message, or null.
        /// </summary>
        public string? Changes
        {
            get;
        }

        /// <summary>
        /// Gets the impact section from the structured commit message, or null.
        /// </summary>
        public string? Impact
        {
            get;
        }

        /// <summary>
        /// Gets a value indicating whether this commit uses the standard structured format.
        /// </summary>
        public bool IsStructured
        {
            get;
        }
        /// <summary>
        /// Gets the list of files changed by this commit.
        /// </summary>
        public IReadOnlyList<ChangedFileInfo> ChangedFiles
        {
            get => m_changedFiles;
            set
            {
                // Reference equality only: assigning a new list with the same files still raises
                // the change notification.
                if (Equals(m_changedFiles, value))
                {
                    return;
                }

                m_changedFiles = value;
                OnPropertyChanged(nameof(ChangedFiles));
            }
        }
        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="CommitEntryVM"/> class from a <see cref="CommitInfo"/>.
        /// </summary>
        /// <param name="info">The underlying Git commit information.</param>
        /// <param name="tagName">The baseline tag name associated with this commit, or null.</param>
        public CommitEntryVM(CommitInfo info, string? tagName)
        {
            Sha = info.Sha;
            ShortSha = info.ShortSha;
            Date = info.Date;
            Author = info.Author;
            AuthorEmail = info.AuthorEmail;
            // Falls back to the one-line message when no full message is supplied, so the section
            // parsers below always see some text.
            FullMessage = info.FullMessage ?? info.Message;
            ParentSha = info.ParentSha;

            // An empty string, not null, keeps the CSV export and bindings free of null checks;
            // several tags on one commit arrive already joined as "v1, v2".
            BaselineTag = tagName ?? string.Empty;
            FilesChangedCount = info.FilesChangedCount;

            (string type, string summary) = ParseCommitType(info.Message);
            CommitType = type;
            Summary = summary;

            // Only the bracket form counts as structured; "fix: x" gets a mapped type but
            // IsStructured stays false.
            IsStructured = System.Text.RegularExpressions.Regex.IsMatch(
                info.Message ?? string.Empty,
                @"^\[\w+\]");

            RelatedDocumentPath = ParseDocumentPath(FullMessage);
            RelatedReference = ParseReference(FullMessage);
            Motivation = ParseSection(FullMessage, "Motivation");
            Changes = ParseSection(FullMessage, "Changes");
            Impact = ParseSection(FullMessage, "Impact");
        }

        #endregion

        #region Methods

        /// <summary>
        /// Parses the commit type and summary from the structured commit message.
        /// </summary>
        private static (string type, string summary) ParseCommitType(string? message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                // Whitespace-only or null messages are classed as "Other" with an empty summary
                // rather than left untyped.
                return ("Other", string.Empty);
            }

            // Pattern: [TYPE] Summary
            var match = System.Text.RegularExpressions.Regex.Match(message,
                @"^\[(\w+)\]\s*(.*)");
            if (match.Success)
            {
                return (match.Groups[1].Value, match.Groups[2].Value);
            }

            // Pattern: type(scope): description or type: description
            var scopeMatch = System.Text.RegularExpressions.Regex.Match(message,
                @"^(\w+)(?:\([^)]*\))?:\s*(.*)");
            if (scopeMatch.Success)
            {
                return (MapConventionalType(scopeMatch.Groups[1].Value), scopeMatch.Groups[2].Value);
            }

            // No prefix was recognised, so the whole message becomes the summary.
            return ("Other", message);
        }

        /// <summary>
        /// Maps conventional commit type prefixes to standard commit type tags.
        /// </summary>
        private static string MapConventionalType(string prefix)
        {
            // Comparison is case-insensitive; unknown prefixes are upper-cased, so "perf" becomes
            // "PERF".
            return prefix.ToLowerInvariant() switch
            {
                "feat" or "feature" => "FEATURE",
                "fix" => "FIX",
                "refactor" => "REFACTOR",
                "docs" or "doc" => "DOCS",
                "breaking" => "BREAKING",
                "chore" or "maintenance" => "MAINTENANCE",
                _ => prefix.ToUpperInvariant(),
            };
        }

        /// <summary>
        /// Parses the related document path from the structured commit message.
        /// </summary>
        private static string? ParseDocumentPath(string? fullMessage)
        {
            if (string.IsNullOrWhiteSpace(fullMessage))
            {
                return null;
            }

            // Only the first "Document:" line is taken, and its value runs to the end of that
            // line.
            var match = System.Text.RegularExpressions.Regex.Match(
                fullMessage, @"(?:^|\n)\s*Document:\s*(.+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value.Trim() : null;
        }

        /// <summary>
        /// Parses the related reference from the structured commit message.
        /// </summary>
        private static string? ParseReference(string? fullMessage)
        {
            if (string.IsNullOrWhiteSpace(fullMessage))
            {
                return null;
            }

            var match = System.Text.RegularExpressions.Regex.Match(
                fullMessage, @"(?:^|\n)\s*Reference:\s*(.+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value.Trim() : null;
        }

        /// <summary>
        /// Parses a named section (Motivation, Changes, Impact) from the structured commit message.
        /// </summary>
        private static string? ParseSection(string? fullMessage, string sectionName)
        {
            if (string.IsNullOrWhiteSpace(fullMessage))
            {
                return null;
            }

            // Each section starts with its header on a line of its own and ends at the next known
            // header or at the end of the message. With Singleline, the body may span several
            // lines; the lazy match stops at the first following header.
            var pattern = @"(?:^|\n)\s*" + System.Text.RegularExpressions.Regex.Escape(sectionName)
                + @":\s*\n(.*?)(?=\n\s*(?:Motivation|Changes|Impact|Reference|Document):\s*\n|\z)";
            var match = System.Text.RegularExpressions.Regex.Match(
                fullMessage, pattern,
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);

            if (match.Success)
            {
                string value = match.Groups[1].Value.Trim();
                // A header with no body yields null, the same as a missing section.
                return string.IsNullOrEmpty(value) ? null : value;
            }

            return null;
        }
        #endregion
    }
}
