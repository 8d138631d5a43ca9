// Stand-in for the GitHub, GitLab and Azure DevOps REST APIs (not the real services): an HttpListener on 127.0.0.1
// answering the branch-protection readers' requests with a governed "main" branch, each in its service's format.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PelteRa.Services.Tests;

public sealed class ForgeApiStandIn : IDisposable
{
    /// <summary>Raw request path and query to answer body; anything else is answered 404.</summary>
    private static readonly Dictionary<string, string> s_answers = new()
    {
        ["/repos/acme/brakes/branches/main/protection"] =
            """{"required_status_checks":{"contexts":["PelteRa governance"]},"allow_force_pushes":{"enabled":false}}""",
        ["/api/v4/projects/acme%2Fbrakes/protected_branches/main"] = """{"name":"main","allow_force_push":false}""",
        ["/api/v4/projects/acme%2Fbrakes"] = """{"only_allow_merge_if_pipeline_succeeds":true}""",
        ["/api/v4/projects/acme%2Fbrakes/repository/files/.gitlab-ci.yml/raw?ref=main"] =
            "include:\n  - local: '/.gitlab/peltera-verify.yml'\n",
        ["/acme/safety/_apis/git/repositories/brakes?api-version=7.1"] = """{"id":"r-1","name":"brakes"}""",
        ["/acme/safety/_apis/policy/configurations?repositoryId=r-1&refName=refs%2Fheads%2Fmain&api-version=7.1"] =
            """{"value":[{"isEnabled":true,"isBlocking":true,"type":{"id":"0609b952-1397-4640-95ec-e00a01b3c336"},"settings":{"buildDefinitionId":7}}]}""",
        ["/acme/safety/_apis/build/definitions/7?api-version=7.1"] = """{"process":{"yamlFilename":"/azure-pipelines-peltera-verify.yml"}}""",
    };

    private readonly HttpListener m_listener = new();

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

    public string BaseAddress { get; }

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
            bool known = s_answers.TryGetValue(context.Request.RawUrl ?? string.Empty, out string? body);
            context.Response.StatusCode = known ? 200 : 404;
            byte[] bytes = Encoding.UTF8.GetBytes(body ?? "{}");
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose() => m_listener.Close();
}
