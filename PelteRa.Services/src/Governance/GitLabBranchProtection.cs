/*
 * Reads a GitLab project's branch rule, merge settings and CI file over the REST API, and judges
 * from them whether PelteRa's check is enforced. ReadAsync turns the remote into a project path,
 * requires a token, then makes up to three GETs in order: the protected branch, the project, and
 * the branch's .gitlab-ci.yml. Each failed step returns an EnforcementCheck at once. Only when the
 * first two answer 200 does Interpret combine the three bodies. Get is shared by all three
 * requests, and reports a network failure as status 0 with the exception message as the body.
 */
using System.Net;
using System.Text.Json;

namespace PelteRa.Services.Governance;

/// <summary>
///   Reads a GitLab project's protected-branch rule and says what it enforces:
///   the same read-back, on the other service.
/// </summary>
/// <remarks>
///   GitLab has no status context with a name a rule REQUIRES, so the check
///   reads the thing that actually gates a merge instead — the project's
///   pipeline settings — and asks whether its `.gitlab-ci.yml` carries the
///   job PelteRa's delivery writes. "Pipelines must succeed" with a
///   pipeline without that job is nothing.
///
///   The token goes in already unprotected; nothing here logs or stores it,
///   and a failure message never contains it.
/// </remarks>
public sealed class GitLabBranchProtection : IBranchProtectionReader
{

    /// <summary>The job name the governed pipeline carries.</summary>
    public const string JOB_MARKER = "peltera-verify";

    /// <summary>
    /// Shared by every request this instance makes; a caller may pass its own client.
    /// </summary>
    private readonly HttpClient m_http;
    private readonly string m_apiBase;

    public GitLabBranchProtection(string apiBase = "https://gitlab.com/api/v4",
                                  HttpClient? http = null)
    {
        m_apiBase = apiBase.TrimEnd('/');
        // A request that runs past 15 seconds surfaces as a TaskCanceledException, which Get
        // catches.
        m_http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    }

    /// <inheritdoc />
    public bool Supports(string remoteUrl) => TryParseProject(remoteUrl, out _);

    /// <summary>
    ///   Pulls the `group[/subgroup]/project` path of a gitlab.com remote out
    ///   of either the HTTPS or the SCP-style SSH form; GitLab needs the path
    ///   percent-encoded as one segment.
    /// </summary>
    public static bool TryParseProject(string remoteUrl, out string projectPath)
    {
        projectPath = string.Empty;
        string trimmed = (remoteUrl ?? string.Empty).Trim();

        string path;
        if (Uri.TryCreate(trimmed, UriKind.Absolute, out Uri? uri)
            && uri.Host.EndsWith("gitlab.com", StringComparison.OrdinalIgnoreCase))
        {
            path = uri.AbsolutePath;
        }
        else if (trimmed.StartsWith("git@gitlab.com:", StringComparison.OrdinalIgnoreCase))
        {
            path = trimmed["git@gitlab.com:".Length..];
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
        // Only the last segment loses ".git": "group/sub/proj.git" becomes "group", "sub", "proj".
        segments[^1] = segments[^1].EndsWith(".git", StringComparison.OrdinalIgnoreCase)
            ? segments[^1][..^4]
            : segments[^1];
        projectPath = string.Join('/', segments);
        return true;
    }

    /// <inheritdoc />
    public async Task<EnforcementCheck> ReadAsync(string remoteUrl, string branch, string? token,
                                                  CancellationToken cancellation = default)
    {
        if (!TryParseProject(remoteUrl, out string projectPath))
        {
            return new EnforcementCheck(false, false, false, false,
                                        "Not a GitLab repository URL.", true);
        }
        if (string.IsNullOrWhiteSpace(token))
        {
            return new EnforcementCheck(false, false, false, false,
                                        "No access token is stored for gitlab.com; save one under "
                                        + "Server credentials to read the branch protection.", true);
        }

        // Escaping turns "group/sub/proj" into "group%2Fsub%2Fproj", which the API takes as a
        // single project id.
        string id = Uri.EscapeDataString(projectPath);

        (HttpStatusCode protectedStatus, string protectedBody) =
            await Get($"{m_apiBase}/projects/{id}/protected_branches/{Uri.EscapeDataString(branch)}", token, cancellation)
                .ConfigureAwait(false);
        // Checked first, so a refused token gets its own message rather than the generic status
        // message.
        if (protectedStatus == HttpStatusCode.Unauthorized || protectedStatus == HttpStatusCode.Forbidden)
        {
            return new EnforcementCheck(false, false, false, false,
                                        "GitLab refused the stored token for reading the protected branches "
                                        + "(it needs the api or read_api scope on a project you maintain).", true);
        }
        // Status 0 is Get's sign that the request threw, and the body then carries the exception
        // message.
        if (protectedStatus == default(HttpStatusCode))
        {
            return new EnforcementCheck(false, false, false, false,
                                        "Could not reach GitLab: " + protectedBody, true);
        }
        // A 404 sets the first flag true and the rest false, just as the GitHub reader does for a
        // branch with no rule.
        if (protectedStatus == HttpStatusCode.NotFound)
        {
            return new EnforcementCheck(true, false, false, false,
                                        $"Branch '{branch}' is not protected on GitLab: anything can be pushed "
                                        + "or force-pushed to it, and no pipeline is required.", true);
        }
        // Any other status, such as 500, stops here with the number in the message.
        if (protectedStatus != HttpStatusCode.OK)
        {
            return new EnforcementCheck(false, false, false, false,
                                        $"GitLab answered {(int) protectedStatus} when asked about the protected branch.", true);
        }

        (HttpStatusCode projectStatus, string projectBody) =
            await Get(m_apiBase + "/projects/" + id, token, cancellation).ConfigureAwait(false);
        // The merge settings are needed for the verdict, so any answer other than 200 ends the
        // read.
        if (projectStatus != HttpStatusCode.OK)
        {
            return new EnforcementCheck(false, false, false, false,
                                        $"GitLab answered {(int) projectStatus} when asked about the project's merge settings.", true);
        }

        (HttpStatusCode ciStatus, string ciFile) = await Get(
            $"{m_apiBase}/projects/{id}/repository/files/{Uri.EscapeDataString(".gitlab-ci.yml")}/raw?ref={Uri.EscapeDataString(branch)}",
            token, cancellation).ConfigureAwait(false);
        // The file is fetched raw at the branch's ref. Any answer other than 200, such as a 404
        // for a missing file, becomes null. Interpret reports null as "no .gitlab-ci.yml".
        string? ci = ciStatus == HttpStatusCode.OK ? ciFile : null;

        return Interpret(branch, protectedBody, projectBody, ci);
    }

    /// <summary>
    ///   Turns the three GitLab answers into an `EnforcementCheck`. Exposed
    ///   apart from the network calls so the reading of the answers can be
    ///   tested against captured shapes without GitLab.
    /// </summary>
    public static EnforcementCheck Interpret(string branch, string protectedBranchJson,
                                             string projectJson, string? ciFile)
    {
        // A malformed body from either parse lands in the catch below.
        try
        {
            using JsonDocument protectedDoc = JsonDocument.Parse(protectedBranchJson);
            // Only a literal true allows force pushes; a missing field counts as forbidden.
            bool forbidsForcePushes =
                !(protectedDoc.RootElement.TryGetProperty("allow_force_push", out JsonElement allow)
                  && allow.ValueKind == JsonValueKind.True);

            using JsonDocument projectDoc = JsonDocument.Parse(projectJson);
            // Only a literal true counts as gating merges; a missing or false field does not.
            bool pipelineGatesMerges = projectDoc.RootElement
                .TryGetProperty("only_allow_merge_if_pipeline_succeeds", out JsonElement gate)
                && gate.ValueKind == JsonValueKind.True;

            // A plain case-insensitive substring search, so the marker anywhere in the file
            // counts, even in a comment.
            bool ciCarriesJob = ciFile is not null
                && ciFile.Contains(JOB_MARKER, StringComparison.OrdinalIgnoreCase);

            // Both the gate and the job are needed; this becomes the third flag, and force pushes
            // are reported apart as the fourth.
            bool enforced = pipelineGatesMerges && ciCarriesJob;
            string detail;
            if (enforced && forbidsForcePushes)
            {
                detail = $"Branch '{branch}' is protected without force-push, the project only merges when "
                         + "the pipeline succeeds, and the pipeline includes the PelteRa job: enforcement is active.";
            }
            else
            {
                // Reached only when something is unmet, so the list has at least one entry. If
                // force pushes are allowed and the file is absent, it reads: "Branch 'main' is
                // protected, but force-pushes are allowed ...; the branch has no .gitlab-ci.yml."
                var gaps = new List<string>();
                if (!forbidsForcePushes)
                {
                    gaps.Add("force-pushes are allowed on the protected branch (governed history can be rewritten)");
                }
                if (!pipelineGatesMerges)
                {
                    gaps.Add("'Pipelines must succeed' is off in the merge request settings");
                }
                if (!ciCarriesJob)
                {
                    gaps.Add(ciFile is null
                        ? "the branch has no .gitlab-ci.yml"
                        : "the branch's .gitlab-ci.yml does not include the PelteRa job");
                }
                detail = $"Branch '{branch}' is protected, but " + string.Join("; ", gaps) + ".";
            }
            // Once both bodies parse, the first two flags are always true, whatever was found.
            return new EnforcementCheck(true, true, enforced, forbidsForcePushes, detail, true);
        }
        catch (JsonException)
        {
            return new EnforcementCheck(false, false, false, false,
                                        "GitLab's answer could not be read.", true);
        }
    }

    /// <summary>
    /// Sends the token in GitLab's PRIVATE-TOKEN header and disposes the response once its body is
    /// read.
    /// </summary>
    private async Task<(HttpStatusCode Status, string Body)> Get(string url, string token,
                                                                 CancellationToken cancellation)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Add("PRIVATE-TOKEN", token);
        request.Headers.UserAgent.Add(new("PelteRa", "1.0"));

        try
        {
            using HttpResponseMessage response =
                await m_http.SendAsync(request, cancellation).ConfigureAwait(false);
            return (response.StatusCode,
                    await response.Content.ReadAsStringAsync(cancellation).ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Status 0 is not a real HTTP code, so callers can tell a network failure apart from
            // any server answer.
            return (default(HttpStatusCode), ex.Message);
        }
    }
}
