/*
 * An issue report with a severity, a description, a kind string and an obsolete optional detail
 * text.
 */
namespace PelteRa.Models.Issues
{
    public interface IIssueInfo
    {
        EIssueSeverity Severity { get; }

        string Description { get; }

        [Obsolete("Will be removed in the future")]
        string? DetailedInfo { get; }

        string Kind { get; }
    }
}
