/*
 * Immutable issue record: severity and description are required, while detailed info and kind stay
 * null when left out.
 */
namespace PelteRa.Models.Issues.Implementation;

internal class IssueInfo : IIssueInfo
{
    public EIssueSeverity Severity { get; }
    public string Description { get; }
    public string DetailedInfo { get; }
    public string Kind { get; }

    public IssueInfo(EIssueSeverity severity, string description, string detailedInfo = null, string kind = null)
    {
        Severity = severity;
        Description = description;
        DetailedInfo = detailedInfo;
        Kind = kind;
    }
}
