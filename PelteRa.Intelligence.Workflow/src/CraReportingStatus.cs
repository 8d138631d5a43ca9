/*
 * Reporting status of a CRA decision: not required, due, or submitted.
 */
namespace PelteRa.Intelligence.Workflow;

public enum CraReportingStatus
{
    None,
    Due,
    Submitted,
}
