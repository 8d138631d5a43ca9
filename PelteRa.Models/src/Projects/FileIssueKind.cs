/*
 * String constants naming file issue kinds, usable as the string Kind of an issue.
 */
namespace PelteRa.Models.Projects
{
    public static class FileIssueKind
    {
        public const string LOAD_ERROR = "file-load-error";

        public const string DUPLICATE_DOCUMENT_ID = "duplicate-document-id";

        public const string DUPLICATE_AUTO_ID = "duplicate-auto-id";
    }
}
