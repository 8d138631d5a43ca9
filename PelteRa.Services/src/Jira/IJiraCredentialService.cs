/*
 * Stores, reads and removes a Jira email and token per host, and lists the assistant access
 * levels.
 */
namespace PelteRa.Services.Jira;

public interface IJiraCredentialService
{
    void Store(string host, string email, string apiToken);
    (string Email, string Token)? Get(string host);
    void Remove(string host);
}

public enum JiraAssistantAccess
{
    Off,
    ReadOnly,
    ReadAndPropose,
}
