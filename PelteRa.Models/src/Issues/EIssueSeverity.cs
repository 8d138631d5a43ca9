/*
 * Three issue severities, with enum values rising from Info through Warning to Error.
 */
namespace PelteRa.Models.Issues
{
    public enum EIssueSeverity
    {
        Info,
        Warning,
        Error
    }
}
