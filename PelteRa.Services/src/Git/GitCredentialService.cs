/*
 * Keeps one username and protected token per host in a JSON file under the user's application data
 * folder, and turns them into LibGit2Sharp credential callbacks. Each public call reloads the
 * whole file, edits the dictionary in memory and writes it all back, so nothing is cached between
 * calls.
 */
using System.Text.Json;
using LibGit2Sharp;
using LibGit2Sharp.Handlers;
using PelteRa.Services.Security;

namespace PelteRa.Services.Git;

/// <summary>
/// Manages credentials with no terminal involvement — the provider handler
/// reads from this store during LibGit2Sharp operations.
/// Tokens are encrypted via <see cref="DataProtection"/>. Per-host,
/// per-account (username).
/// </summary>
public sealed class GitCredentialService : IGitCredentialService
{
    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "PelteRa", "git-credentials.json");

    /// <summary>
    /// Token holds the protected form, not plain text.
    /// </summary>
    private sealed record Entry(string Username, string Token);

    public void Store(string host, string username, string token)
    {
        var all = Load();
        // Keying by normalized host means a second Store for the same host replaces both username
        // and token.
        all[Norm(host)] = new Entry(username, Encode(token));
        Save(all);
    }

    public (string Username, string Token)? Get(string host)
    {
        var all = Load();
        return all.TryGetValue(Norm(host), out var e) ? (e.Username, Decode(e.Token)) : null;
    }

    public void Remove(string host)
    {
        var all = Load();
        // Writes only when an entry was actually removed.
        if (all.Remove(Norm(host))) Save(all);
    }

    public CredentialsHandler ForUrl(string url)
    {
        var host = HostOf(url);
        // Null means LibGit2Sharp gets no credentials handler for this URL.
        if (host is null) return null!;
        // The credential is read once here, so later Store or Remove calls do not change the
        // returned handler.
        var cred = Get(host);
        if (cred is null) return null!;
        return (_, _, _) => new UsernamePasswordCredentials
        {
            Username = cred.Value.Username,
            Password = cred.Value.Token
        };
    }

    private static Dictionary<string, Entry> Load()
    {
        try
        {
            if (File.Exists(StorePath))
            {
                var json = File.ReadAllText(StorePath);
                return JsonSerializer.Deserialize<Dictionary<string, Entry>>(json) ?? new();
            }
        }
        catch { /* corrupt store → start empty */ }
        return new Dictionary<string, Entry>();
    }

    private static void Save(Dictionary<string, Entry> all)
    {
        try
        {
            var dir = Path.GetDirectoryName(StorePath);
            if (dir is not null && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(StorePath, JsonSerializer.Serialize(all,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* non-fatal: credential just won't persist */ }
    }

    /// <summary>
    /// For example, " GitHub.com " becomes "github.com", so lookups ignore case and surrounding
    /// spaces.
    /// </summary>
    private static string Norm(string host) => host.Trim().ToLowerInvariant();

    /// <summary>
    /// Relative or unparseable URLs give null, and the port is not part of the host.
    /// </summary>
    public static string? HostOf(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : null;

    private static string Encode(string s) => DataProtection.Protect(s);
    private static string Decode(string s) => DataProtection.Unprotect(s);
}
