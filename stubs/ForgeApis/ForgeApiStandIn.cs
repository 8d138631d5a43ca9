// Stand-in for the GitHub, GitLab and Azure DevOps REST APIs (not the real services): an HttpListener on
// 127.0.0.1 holding the repositories the test adds. It answers the routes the branch-protection readers
// call - GitHub's branch protection, GitLab's protected branch, project and raw file, Azure DevOps'
// repository, policy configurations and build definition - computing each answer from that data in the
// service's JSON format. A request without the service's credential is answered 401, an unknown
// repository, branch or file 404, as the service does.
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace ForgeApis;

/// <summary>
/// Picks a free loopback port by briefly opening a TcpListener, starts an HttpListener on it and
/// answers requests one at a time on a background loop. Each answer is computed under a lock on the
/// repository list, so repositories that Add puts in while it runs are seen by later requests.
/// Answer splits the path into segments and hands each route to a builder for its service.
/// </summary>
public sealed class ForgeApiStandIn : IDisposable
{
    /// <summary>The type GUID Azure DevOps gives a "Build" (build validation) policy.</summary>
    private const string BUILD_POLICY_TYPE = "0609b952-1397-4640-95ec-e00a01b3c336";

    private readonly HttpListener m_listener = new();
    private readonly List<ForgeRepository> m_repositories = new();

    public ForgeApiStandIn()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseAddress = $"http://127.0.0.1:{port}";
        m_listener.Prefixes.Add(BaseAddress + "/");
        m_listener.Start();
        _ = Task.Run(Serve);
    }

    /// <summary>The API root of all three services (GitLab's API lies under /api/v4).</summary>
    public string BaseAddress { get; }

    public void Add(ForgeRepository repository)
    {
        lock (m_repositories)
        {
            m_repositories.Add(repository);
        }
    }

    private async Task Serve()
    {
        while (m_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await m_listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
            {
                return;
            }
            (int status, string contentType, string body) answer;
            lock (m_repositories)
            {
                answer = Answer(context.Request);
            }
            context.Response.StatusCode = answer.status;
            context.Response.ContentType = answer.contentType;
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(answer.body));
            context.Response.Close();
        }
    }

    private (int, string, string) Answer(HttpListenerRequest request)
    {
        // Segments are split before unescaping, so GitLab's "acme%2Fbrakes" stays one segment.
        string path = (request.RawUrl ?? "/").Split('?')[0];
        string[] s = path.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        NameValueCollection query = request.QueryString;
        // Any method but GET gets 405 here, while GitHub, GitLab and Azure DevOps also accept
        // writes such as PUT or DELETE on some of these routes.
        if (request.HttpMethod != "GET")
        {
            return Json(405, new JsonObject { ["message"] = "Method not allowed" });
        }
        switch (s)
        {
            case ["repos", var owner, var repo, "branches", var branch, "protection"]:
                return Bearer(request) ? GitHubProtection(owner + "/" + repo, branch)
                    : Json(401, new JsonObject { ["message"] = "Requires authentication" });
            case ["api", "v4", "projects", var id, ..]:
                if (string.IsNullOrEmpty(request.Headers["PRIVATE-TOKEN"]) && !Bearer(request))
                {
                    return Json(401, new JsonObject { ["message"] = "401 Unauthorized" });
                }
                return s[4..] switch
                {
                    [] => GitLabProject(id),
                    ["protected_branches", var branch] => GitLabProtectedBranch(id, branch),
                    ["repository", "files", var file, "raw"] => GitLabRawFile(id, file, query["ref"]),
                    _ => Json(404, new JsonObject { ["error"] = "404 Not Found" }),
                };
            case [var org, var project, "_apis", .. var rest]:
                if (!AzureBasic(request))
                {
                    return Json(401, new JsonObject { ["message"] = "TF400813: The user is not authorized to access this resource." });
                }
                if (string.IsNullOrEmpty(query["api-version"]))
                {
                    return Json(400, new JsonObject { ["message"] = "No api-version was supplied for the \"GET\" request.", ["typeKey"] = "VssVersionNotSpecifiedException" });
                }
                return rest switch
                {
                    ["git", "repositories", var repo] => AzureRepository(org, project, repo),
                    ["policy", "configurations"] => AzurePolicies(org, project, query["repositoryId"], query["refName"]),
                    ["build", "definitions", var id] when int.TryParse(id, out int definition) => AzureDefinition(org, project, definition),
                    _ => Json(404, new JsonObject { ["message"] = "The controller for path '" + path + "' was not found." }),
                };
            default:
                return Json(404, new JsonObject { ["message"] = "Not Found" });
        }
    }

    // ---- GitHub ----------------------------------------------------------------------------

    private (int, string, string) GitHubProtection(string fullName, string branchName)
    {
        ForgeRepository? repo = Find(fullName);
        ForgeBranch? branch = repo?.Branches.FirstOrDefault(b => b.Name == branchName);
        if (branch is null)
        {
            return Json(404, new JsonObject { ["message"] = repo is null ? "Not Found" : "Branch not found" });
        }
        if (!branch.Protected)
        {
            return Json(404, new JsonObject { ["message"] = "Branch not protected" });
        }
        string url = $"{BaseAddress}/repos/{repo!.Path}/branches/{branchName}/protection";
        var protection = new JsonObject { ["url"] = url };
        // Strict is always false and app_id always null here, whereas GitHub reports the rule's
        // up-to-date requirement and the app tied to each check.
        if (branch.RequiredChecks.Count > 0)
        {
            protection["required_status_checks"] = new JsonObject
            {
                ["url"] = url + "/required_status_checks",
                ["strict"] = false,
                ["contexts"] = new JsonArray(branch.RequiredChecks.Select(c => (JsonNode?)c).ToArray()),
                ["checks"] = new JsonArray(branch.RequiredChecks.Select(c => (JsonNode?)new JsonObject { ["context"] = c, ["app_id"] = null }).ToArray()),
            };
        }
        protection["allow_force_pushes"] = new JsonObject { ["enabled"] = branch.AllowForcePush };
        return Json(200, protection);
    }

    // ---- GitLab ----------------------------------------------------------------------------

    private (int, string, string) GitLabProject(string id)
    {
        ForgeRepository? repo = Find(id);
        if (repo is null)
        {
            return Json(404, new JsonObject { ["message"] = "404 Project Not Found" });
        }
        // The project id is the repository's position in the list plus one, not an id assigned by
        // GitLab.
        return Json(200, new JsonObject
        {
            ["id"] = m_repositories.IndexOf(repo) + 1,
            ["name"] = repo.Path.Split('/')[^1],
            ["path_with_namespace"] = repo.Path,
            ["default_branch"] = repo.Branches.FirstOrDefault()?.Name,
            ["only_allow_merge_if_pipeline_succeeds"] = repo.PipelineMustSucceed,
        });
    }

    private (int, string, string) GitLabProtectedBranch(string id, string branchName)
    {
        ForgeRepository? repo = Find(id);
        ForgeBranch? branch = repo?.Branches.FirstOrDefault(b => b.Name == branchName && b.Protected);
        if (branch is null)
        {
            return Json(404, new JsonObject { ["message"] = repo is null ? "404 Project Not Found" : "404 Not found" });
        }
        // code_owner_approval_required is always false here, and the push and merge access levels
        // that GitLab returns for a protected branch are left out.
        return Json(200, new JsonObject
        {
            ["id"] = repo!.Branches.IndexOf(branch) + 1,
            ["name"] = branch.Name,
            ["allow_force_push"] = branch.AllowForcePush,
            ["code_owner_approval_required"] = false,
        });
    }

    private (int, string, string) GitLabRawFile(string id, string file, string? reference)
    {
        ForgeRepository? repo = Find(id);
        if (repo is null)
        {
            return Json(404, new JsonObject { ["message"] = "404 Project Not Found" });
        }
        if (string.IsNullOrEmpty(reference))
        {
            return Json(400, new JsonObject { ["error"] = "ref is missing" });
        }
        ForgeBranch? branch = repo.Branches.FirstOrDefault(b => b.Name == reference);
        if (branch is null)
        {
            return Json(404, new JsonObject { ["message"] = "404 Commit Not Found" });
        }
        return branch.Files.TryGetValue(file, out string? content)
            ? (200, "text/plain", content)
            : Json(404, new JsonObject { ["message"] = "404 File Not Found" });
    }

    // ---- Azure DevOps ----------------------------------------------------------------------

    private (int, string, string) AzureRepository(string org, string project, string name)
    {
        ForgeRepository? repo = Find($"{org}/{project}/{name}");
        if (repo is null)
        {
            return Json(404, new JsonObject
            {
                ["message"] = $"TF401019: The Git repository with name or identifier {name} does not exist or you do not have permissions for the operation you are attempting.",
                ["typeKey"] = "GitRepositoryNotFoundException",
            });
        }
        return Json(200, new JsonObject
        {
            ["id"] = AzureId(repo),
            ["name"] = name,
            ["project"] = new JsonObject { ["name"] = project },
            ["defaultBranch"] = repo.Branches.FirstOrDefault() is { } first ? "refs/heads/" + first.Name : null,
        });
    }

    /// <summary>The policies whose scope is the repository and ref; a ref without any gives an empty list.</summary>
    private (int, string, string) AzurePolicies(string org, string project, string? repositoryId, string? refName)
    {
        ForgeRepository? repo = m_repositories.FirstOrDefault(r => AzureId(r) == repositoryId
                                                                   && r.Path.StartsWith($"{org}/{project}/", StringComparison.OrdinalIgnoreCase));
        if (repo is null)
        {
            return Json(404, new JsonObject { ["message"] = $"TF401019: The Git repository with name or identifier {repositoryId} does not exist." });
        }
        ForgeBranch? branch = repo.Branches.FirstOrDefault(b => "refs/heads/" + b.Name == refName && b.Protected);
        var policies = new JsonArray();
        foreach (string yaml in branch?.RequiredPipelines ?? new List<string>())
        {
            int definition = AzureDefinitions(org, project).FindIndex(d => d.Repo == repo && d.Yaml == yaml) + 1;
            policies.Add(new JsonObject
            {
                ["id"] = policies.Count + 1,
                ["isEnabled"] = true,
                ["isBlocking"] = true,
                ["type"] = new JsonObject { ["id"] = BUILD_POLICY_TYPE, ["displayName"] = "Build" },
                ["settings"] = new JsonObject
                {
                    ["buildDefinitionId"] = definition,
                    ["displayName"] = null,
                    ["queueOnSourceUpdateOnly"] = true,
                    ["scope"] = new JsonArray(new JsonObject { ["refName"] = refName, ["matchKind"] = "Exact", ["repositoryId"] = repositoryId }),
                },
            });
        }
        return Json(200, new JsonObject { ["count"] = policies.Count, ["value"] = policies });
    }

    private (int, string, string) AzureDefinition(string org, string project, int id)
    {
        var definitions = AzureDefinitions(org, project);
        if (id < 1 || id > definitions.Count)
        {
            return Json(404, new JsonObject { ["message"] = $"The requested build definition {id} could not be found.", ["typeKey"] = "DefinitionNotFoundException" });
        }
        (ForgeRepository repo, string yaml) = definitions[id - 1];
        return Json(200, new JsonObject
        {
            ["id"] = id,
            ["name"] = Path.GetFileNameWithoutExtension(yaml),
            ["process"] = new JsonObject { ["type"] = 2, ["yamlFilename"] = yaml },
            ["repository"] = new JsonObject { ["id"] = AzureId(repo), ["type"] = "TfsGit" },
        });
    }

    /// <summary>The project's pipeline definitions: one per repository and YAML file its branch policies run, numbered from 1.</summary>
    private List<(ForgeRepository Repo, string Yaml)> AzureDefinitions(string org, string project) =>
        m_repositories.Where(r => r.Path.StartsWith($"{org}/{project}/", StringComparison.OrdinalIgnoreCase))
                      .SelectMany(r => r.Branches.SelectMany(b => b.RequiredPipelines).Distinct().Select(y => (r, y)))
                      .ToList();

    /// <summary>
    /// Azure DevOps gives repositories random GUIDs, but here the id comes from the list position:
    /// the second repository, for example, gets 00000002-0000-0000-0000-000000000000.
    /// </summary>
    private string AzureId(ForgeRepository repo) => $"{m_repositories.IndexOf(repo) + 1:D8}-0000-0000-0000-000000000000";

    // ---- common ----------------------------------------------------------------------------

    /// <summary>Repository paths compare without letter case, as the services treat them.</summary>
    private ForgeRepository? Find(string path) =>
        m_repositories.FirstOrDefault(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Any non-empty token is accepted, and AzureBasic likewise takes any non-empty password,
    /// whereas the services check the token itself.
    /// </summary>
    private static bool Bearer(HttpListenerRequest request) =>
        request.Headers["Authorization"] is { } auth
        && (auth.StartsWith("Bearer ", StringComparison.Ordinal) || auth.StartsWith("token ", StringComparison.Ordinal))
        && auth.Split(' ', 2)[1].Trim().Length > 0;

    /// <summary>Azure DevOps takes a personal access token as Basic auth with an empty or any user name.</summary>
    private static bool AzureBasic(HttpListenerRequest request)
    {
        if (request.Headers["Authorization"] is not { } auth || !auth.StartsWith("Basic ", StringComparison.Ordinal))
        {
            return false;
        }
        try
        {
            string pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth[6..].Trim()));
            return pair.Contains(':') && pair[(pair.IndexOf(':') + 1)..].Length > 0;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static (int, string, string) Json(int status, JsonObject body) => (status, "application/json", body.ToJsonString());

    public void Dispose() => m_listener.Close();
}
