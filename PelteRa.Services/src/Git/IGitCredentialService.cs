using System.Collections.Concurrent;
using System.Text.Json;
using LibGit2Sharp;
using LibGit2Sharp.Handlers;
using PelteRa.Services.Security;

namespace PelteRa.Services.Git;

/// <summary>
/// Credentials are keyed by host, so all repositories on one host share a username and token.
/// </summary>
public interface IGitCredentialService
{
    void Store(string host, string username, string token);
    (string Username, string Token)? Get(string host);
    void Remove(string host);
    /// <summary>Builds a libgit2 <see cref="CredentialsHandler"/> for <paramref name="url"/> from the stored credentials for its host.</summary>
    CredentialsHandler ForUrl(string url);
}
