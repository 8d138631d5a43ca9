/*
 * Jira connection states, from hidden and unbound through checking to connected or unreachable.
 */
namespace PelteRa.ViewModels.Workspace;

public enum EJiraState
{
    Hidden,
    NotBound,
    NoCredentials,
    Checking,
    Connected,
    Unreachable
}
