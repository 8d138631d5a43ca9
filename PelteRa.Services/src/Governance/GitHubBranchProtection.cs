using System.Net;
using System.Text.Json;

namespace PelteRa.Services.Governance;



/// <summary>
///   Reads a branch's protection rule from GitHub's REST API and says what it
///   wrote there.
/// </summary>
/// <remarks>
///   This is the check PelteRa EXISTS for. A setting on a webpage is nothing
///   until something reads it back and says what it found. "Require status
///   checks to pass" plus "Allow force pushes: off", with "PelteRa
///   governance" as a required check, is how branch protection refuses to
///   merge a push with a finding in it and refuses to let the branch be
///   rewritten. Both halves matter: a
///   required check that force pushes can step around protects nothing.
///
///   The token comes in already unprotected. Nothing here logs or stores it,
///   and a failure message never contains it.
/// </remarks>
public sealed class GitHubBranchProtection : IBranchProtectionReader
{

    /// <summary>
    ///   The status context PelteRa's check is reported under; the rule must
    ///   name this string to mean anything.
    /// </summary>
    public const string CHECK_CONTEXT = "PelteRa governance";

    private readonly HttpClient m_http;
    private readonly string m_apiBase;

    public GitHubBranchProtection(string apiBase = "https://api.github.com",
                                  HttpClient? http = null)
    {
        // The trailing slash is trimmed so the request path below never carries a double slash.
        m_apiBase = apiBase.TrimEnd('/');
        // An injected client keeps its own timeout; only the client built here gets the 15
        // seconds.
        m_http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    }

    /// <inheritdoc />
    public bool Supports(string remoteUrl)
        => TryParseRepository(remoteUrl, out _, out _);

    /// <summary>
    ///   Pulls `owner` and `repo` out of a GitHub remote, whether it is written
    ///   as an `https://github.com/owner/repo(.git)` URL or as the
    ///   `git@github.com:owner/repo.git` SCP form.
    /// </summary>
    public static bool TryParseRepository(string remoteUrl, out string owner, out string repo)
    {
        owner = repo = string.Empty;
        string trimmed = (remoteUrl ?? string.Empty).Trim();

        string path;
        // The host test is a suffix match, so any host ending in "github.com" passes, not only
        // github.com itself.
        if (Uri.TryCreate(trimmed, UriKind.Absolute, out Uri? uri)
            && uri.Host.EndsWith("github.com", StringComparison.OrdinalIgnoreCase))
        {
            path = uri.AbsolutePath;
        }
        else if (trimmed.StartsWith("git@github.com:", StringComparison.OrdinalIgnoreCase))
        {
            path = trimmed["git@github.com:".Length..];
        }
        else
        {
            return false;
        }

        string[] segments = path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length < 2)
        {
            return false;
        }

        owner = segments[0];
        // "[..^4]" drops the ".git" suffix: "r.git" becomes "r". A repo named just ".git" becomes
        // empty, and the length test below rejects it.
        repo = segments[1].EndsWith(".git", StringComparison.OrdinalIgnoreCase)
            ? segments[1][..^4]
            : segments[1];

        return owner.Length > 0 && repo.Length > 0;
    }

    /// <inheritdoc />
    public async Task<EnforcementCheck> ReadAsync(string remoteUrl, string branch, string? token,
                                                  CancellationToken cancellation = default)
    {
        if (!TryParseRepository(remoteUrl, out string owner, out string repo))
        {
            // The first four flags are false for every failure that says nothing about the branch;
            // only a 404 sets the first flag, because "no rule" is itself an answer.
            return new EnforcementCheck(false, false, false, false,
                                        "Not a GitHub repository URL.", true);
        }

        if (string.IsNullOrWhiteSpace(token))
        {
            return new EnforcementCheck(false, false, false, false,
                                        "No access token is stored for github.com; save one under "
                                        + "Server credentials to read the branch protection.", true);
        }

        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            $"{m_apiBase}/repos/{owner}/{repo}/branches/{Uri.EscapeDataString(branch)}/protection");
        request.Headers.Authorization = new("Bearer", token);
        request.Headers.Accept.Add(new("application/vnd.github+json"));
        request.Headers.UserAgent.Add(new("PelteRa", "1.0"));

        HttpResponseMessage response;
        try
        {
            // Only transport errors and timeouts or cancellations are caught; a timeout surfaces
            // as TaskCanceledException, so it reaches the message below instead of throwing.
            response = await m_http.SendAsync(request, cancellation).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new EnforcementCheck(false, false, false, false,
                                        "Could not reach GitHub: " + ex.Message, true);
        }

        using (response)
        {
            // The body is read before the status is known, because only a success status passes it
            // on to Interpret.
            string body = await response.Content.ReadAsStringAsync(cancellation).ConfigureAwait(false);

            switch (response.StatusCode)
            {
                // GitHub answers 404 when the branch has no rule, so this reads as "reachable but
                // unprotected", not as a failure.
                case HttpStatusCode.NotFound:
                    return new EnforcementCheck(true, false, false, false,
                                                $"Branch '{branch}' has no protection rule on GitHub: "
                                                + "anything can be pushed or force-pushed to it, and no check is required.", true);
                case HttpStatusCode.Unauthorized:
                case HttpStatusCode.Forbidden:
                    return new EnforcementCheck(false, false, false, false,
                                                "GitHub refused the stored token for reading branch "
                                                + "protection (it needs repository administration rights, "
                                                + "or the repository is private to another account).", true);
                default:
                    return response.IsSuccessStatusCode
                        ? Interpret(branch, body)
                        : new EnforcementCheck(false, false, false, false,
                                               $"GitHub answered {(int) response.StatusCode} when asked "
                                               + "about branch protection.", true);
            }
        }
    }

    /// <summary>
    ///   Turns GitHub's branch-protection JSON into an `EnforcementCheck`.
    ///   Exposed apart from the network call so the reading of the answer can
    ///   be tested against captured shapes without GitHub.
    /// </summary>
    public static EnforcementCheck Interpret(string branch, string json)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;

            // The check must be REQUIRED for the rule to mean anything, and it
            // must carry the check's name: a similar check with another name
            // runs, shows green, and leaves the branch unprotected.
            bool requiresCheck = false;
            if (root.TryGetProperty("required_status_checks", out JsonElement statusChecks)
                && statusChecks.ValueKind == JsonValueKind.Object)
            {
                if (statusChecks.TryGetProperty("contexts", out JsonElement contexts)
                    && contexts.ValueKind == JsonValueKind.Array)
                {
                    // Both shapes are read and ORed together, so a context listed in either one is
                    // enough to count as required.
                    requiresCheck |= contexts.EnumerateArray()
                        .Any(c => Matches(c.GetString()));
                }

                // `checks` is the newer shape, where each check names its app.
                if (statusChecks.TryGetProperty("checks", out JsonElement checks)
                    && checks.ValueKind == JsonValueKind.Array)
                {
                    requiresCheck |= checks.EnumerateArray().Any(c =>
                        c.TryGetProperty("context", out JsonElement name) && Matches(name.GetString()));
                }
            }

            // Force-pushes count as forbidden unless "allow_force_pushes.enabled" is literally
            // true; a missing or malformed field leaves them forbidden.
            bool forbidsForcePushes = true;
            if (root.TryGetProperty("allow_force_pushes", out JsonElement force)
                && force.ValueKind == JsonValueKind.Object
                && force.TryGetProperty("enabled", out JsonElement enabled)
                && enabled.ValueKind == JsonValueKind.True)
            {
                forbidsForcePushes = false;
            }

            string detail;
            if (requiresCheck && forbidsForcePushes)
            {
                detail = $"Branch '{branch}' requires the '{CHECK_CONTEXT}' check and forbids force-pushes: "
                         + "enforcement is active.";
            }
            else if (!requiresCheck && forbidsForcePushes)
            {
                detail = $"Branch '{branch}' is protected but does not require the '{CHECK_CONTEXT}' check: a "
                         + "merge with findings is not refused. Add the check to the required status checks.";
            }
            else if (requiresCheck)
            {
                detail = $"Branch '{branch}' requires the check but allows force-pushes: governed history can be "
                         + "rewritten. Disable 'Allow force pushes'.";
            }
            else
            {
                detail = $"Branch '{branch}' is protected but neither requires the '{CHECK_CONTEXT}' check nor "
                         + "forbids force-pushes.";
            }
            // Reaching here means the answer parsed, so the first two flags are always true; only
            // the check and force-push flags vary.
            return new EnforcementCheck(true, true, requiresCheck, forbidsForcePushes, detail, true);
        }
        catch (JsonException)
        {
            return new EnforcementCheck(false, false, false, false,
                                        "GitHub's branch-protection answer could not be read.", true);
        }
    }

    /// <summary>
    ///   True for any status context that contains the PelteRa governance
    ///   check's name, in any letter case.
    /// </summary>
    private static bool Matches(string? context)
        => context is not null
           && context.Contains(CHECK_CONTEXT, StringComparison.OrdinalIgnoreCase);
}
