// Replacement: stands in for Jira Cloud REST (v3) on 127.0.0.1 for the tests. It speaks only the
// calls JiraClient makes (myself, project, JQL search, issue get/create/assignee, assignable
// users), keeps the issues the test creates in memory and refuses any other Basic credential.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace JiraServer;

/// <summary>A small in-memory Jira Cloud site on 127.0.0.1 with one project and its users.</summary>
public sealed class JiraStandIn : IDisposable
{
  public const string EMAIL = "ada@example.org";
  public const string TOKEN = "token-1";
  public const string PROJECT_KEY = "PR";

  /// <summary>The site URL a user enters.</summary>
  public string SiteUrl { get; }

  /// <summary>The most issues one search page returns (Jira's own cap is 100).</summary>
  public int PageSize { get; set; } = 100;

  public JiraStandIn()
  {
    for (int attempt = 0; ; attempt++) {
      var probe = new TcpListener(IPAddress.Loopback, 0);
      probe.Start();
      int port = ((IPEndPoint)probe.LocalEndpoint).Port;
      probe.Stop();
      SiteUrl = $"http://127.0.0.1:{port}";
      m_listener = new HttpListener();
      m_listener.Prefixes.Add(SiteUrl + "/");
      try {
        m_listener.Start();
        break;
      }
      catch (HttpListenerException) when (attempt < 5) {
        m_listener.Close();
      }
    }
    m_loop = Task.Run(ServeAsync);
  }

  public void Dispose()
  {
    m_listener.Close();
    try { m_loop.Wait(2000); } catch (AggregateException) { }
  }

  private async Task ServeAsync()
  {
    while (m_listener.IsListening) {
      HttpListenerContext context;
      try { context = await m_listener.GetContextAsync(); }
      catch (Exception) { return; }
      try { Handle(context); }
      catch (Exception exception) { Reply(context, 500, new JsonObject { ["errorMessages"] = new JsonArray(exception.Message) }); }
    }
  }

  private void Handle(HttpListenerContext context)
  {
    HttpListenerRequest request = context.Request;
    string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{EMAIL}:{TOKEN}"));
    if (request.Headers["Authorization"] != expected) {
      ReplyText(context, 401, "Client must be authenticated to access this resource.");
      return;
    }

    string path = request.Url!.AbsolutePath;
    string method = request.HttpMethod;
    JsonObject? body = null;
    if (request.HasEntityBody) {
      using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
      body = JsonNode.Parse(reader.ReadToEnd()) as JsonObject;
    }

    lock (m_issues) {
      if (method == "GET" && path == "/rest/api/3/myself")
        Reply(context, 200, UserJson(m_users[0]));
      else if (method == "GET" && path.StartsWith("/rest/api/3/project/"))
        GetProject(context, Uri.UnescapeDataString(path["/rest/api/3/project/".Length..]));
      else if (method == "POST" && path == "/rest/api/3/search/jql")
        Search(context, body!);
      else if (method == "GET" && path == "/rest/api/3/user/assignable/search")
        AssignableUsers(context, request);
      else if (method == "POST" && path == "/rest/api/3/issue")
        CreateIssue(context, (JsonObject)body!["fields"]!);
      else if (method == "PUT" && path.StartsWith("/rest/api/3/issue/") && path.EndsWith("/assignee"))
        Assign(context, Uri.UnescapeDataString(path["/rest/api/3/issue/".Length..^"/assignee".Length]), body!);
      else if (method == "GET" && path.StartsWith("/rest/api/3/issue/"))
        GetIssue(context, Uri.UnescapeDataString(path["/rest/api/3/issue/".Length..]), request.QueryString["fields"]);
      else
        Reply(context, 404, new JsonObject { ["errorMessages"] = new JsonArray($"No route for {method} {path}") });
    }
  }

  private void GetProject(HttpListenerContext context, string key)
  {
    if (key != PROJECT_KEY) {
      Reply(context, 404, new JsonObject { ["errorMessages"] = new JsonArray($"No project could be found with key '{key}'.") });
      return;
    }
    var types = new JsonArray();
    foreach (var (id, name, subtask) in m_issueTypes)
      types.Add(new JsonObject { ["id"] = id, ["name"] = name, ["subtask"] = subtask });
    Reply(context, 200, new JsonObject { ["key"] = PROJECT_KEY, ["name"] = "PelteRa", ["style"] = "classic", ["issueTypes"] = types });
  }

  /// <summary>Understands "project = KEY", "key = K" and "key in (A, B)"; other JQL is refused with 400 as Jira refuses a query it can't parse.</summary>
  private void Search(HttpListenerContext context, JsonObject body)
  {
    string jql = body["jql"]!.GetValue<string>().Trim();
    IEnumerable<JsonObject> matches;
    string[] words = jql.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 3 && words[1] == "=" && words[0] == "project")
      matches = m_issues.Where(i => i["key"]!.GetValue<string>().StartsWith(words[2].Trim('"') + "-"));
    else if (words.Length == 3 && (words[1] == "=" || words[1] == "in") && words[0] == "key") {
      var keys = words[2].Trim('(', ')').Split(',').Select(k => k.Trim().Trim('"')).ToHashSet();
      matches = m_issues.Where(i => keys.Contains(i["key"]!.GetValue<string>()));
    }
    else {
      Reply(context, 400, new JsonObject { ["errorMessages"] = new JsonArray($"Error in the JQL Query: '{jql}' is not understood by this site."), ["errors"] = new JsonObject() });
      return;
    }

    // The page token is the decimal offset of the next page, where real Jira hands out opaque
    // tokens, so a client should pass it back without reading it.
    int start = body["nextPageToken"] is { } token ? int.Parse(token.GetValue<string>()) : 0;
    int count = Math.Min(PageSize, body["maxResults"]?.GetValue<int>() ?? 50);
    List<JsonObject> all = matches.ToList();
    var fields = (body["fields"] as JsonArray)?.Select(f => f!.GetValue<string>()).ToList();
    var page = new JsonArray(all.Skip(start).Take(count).Select(i => (JsonNode?)Project(i, fields)).ToArray());
    var reply = new JsonObject { ["issues"] = page };
    if (start + count < all.Count)
      reply["nextPageToken"] = (start + count).ToString();
    Reply(context, 200, reply);
  }

  private void AssignableUsers(HttpListenerContext context, HttpListenerRequest request)
  {
    int start = int.Parse(request.QueryString["startAt"] ?? "0");
    int max = int.Parse(request.QueryString["maxResults"] ?? "50");
    var users = request.QueryString["project"] == PROJECT_KEY ? m_users.Skip(start).Take(max) : [];
    Reply(context, 200, new JsonArray(users.Select(u => (JsonNode?)UserJson(u)).ToArray()));
  }

  private void CreateIssue(HttpListenerContext context, JsonObject fields)
  {
    // Only a project given by key and an issue type given by id are accepted here, while real Jira
    // also accepts the project by id and the issue type by name.
    string? project = fields["project"]?["key"]?.GetValue<string>();
    string? typeId = fields["issuetype"]?["id"]?.GetValue<string>();
    var errors = new JsonObject();
    if (project != PROJECT_KEY)
      errors["project"] = "valid project is required";
    if (!m_issueTypes.Any(t => t.Id == typeId))
      errors["issuetype"] = "valid issue type is required";
    if (string.IsNullOrWhiteSpace(fields["summary"]?.GetValue<string>()))
      errors["summary"] = "You must specify a summary of the issue.";
    string? assignee = fields["assignee"]?["accountId"]?.GetValue<string>();
    if (assignee is not null && !m_users.Any(u => u.Id == assignee))
      errors["assignee"] = $"User '{assignee}' cannot be assigned issues.";
    if (errors.Count > 0) {
      Reply(context, 400, new JsonObject { ["errorMessages"] = new JsonArray(), ["errors"] = errors });
      return;
    }

    // Request fields other than summary, assignee, issue type and description are dropped without
    // error, and every issue starts as To Do with Medium priority; real Jira refuses a field it
    // can't set and keeps a requested priority or labels.
    string key = $"{PROJECT_KEY}-{m_issues.Count + 1}";
    string now = DateTimeOffset.UtcNow.ToString("o");
    var stored = new JsonObject {
      ["id"] = (10000 + m_issues.Count + 1).ToString(),
      ["key"] = key,
      ["fields"] = new JsonObject {
        ["summary"] = fields["summary"]!.GetValue<string>(),
        ["status"] = new JsonObject { ["name"] = "To Do", ["statusCategory"] = new JsonObject { ["name"] = "To Do" } },
        ["assignee"] = assignee is null ? null : UserJson(m_users.First(u => u.Id == assignee)),
        ["priority"] = new JsonObject { ["name"] = "Medium" },
        ["issuetype"] = new JsonObject { ["name"] = m_issueTypes.First(t => t.Id == typeId).Name },
        ["updated"] = now,
        ["description"] = fields["description"]?.DeepClone(),
        ["reporter"] = UserJson(m_users[0]),
        ["created"] = now,
        ["labels"] = new JsonArray(),
      },
    };
    m_issues.Add(stored);
    Reply(context, 201, new JsonObject { ["id"] = stored["id"]!.GetValue<string>(), ["key"] = key, ["self"] = $"{SiteUrl}/rest/api/3/issue/{key}" });
  }

  private void Assign(HttpListenerContext context, string key, JsonObject body)
  {
    JsonObject? issue = m_issues.FirstOrDefault(i => i["key"]!.GetValue<string>() == key);
    string? accountId = body["accountId"]?.GetValue<string>();
    var user = m_users.FirstOrDefault(u => u.Id == accountId);
    if (issue is null || (accountId is not null && user.Id is null)) {
      Reply(context, 404, new JsonObject { ["errorMessages"] = new JsonArray(issue is null ? "Issue does not exist or you do not have permission to see it." : $"User '{accountId}' cannot be assigned issues.") });
      return;
    }
    issue["fields"]!["assignee"] = accountId is null ? null : UserJson(user);
    issue["fields"]!["updated"] = DateTimeOffset.UtcNow.ToString("o");
    context.Response.StatusCode = 204;
    context.Response.Close();
  }

  private void GetIssue(HttpListenerContext context, string key, string? fields)
  {
    JsonObject? issue = m_issues.FirstOrDefault(i => i["key"]!.GetValue<string>() == key);
    if (issue is null)
      Reply(context, 404, new JsonObject { ["errorMessages"] = new JsonArray("Issue does not exist or you do not have permission to see it.") });
    else
      Reply(context, 200, Project(issue, fields?.Split(',').ToList()));
  }

  /// <summary>An issue carrying only the requested fields, as Jira returns it.</summary>
  private static JsonObject Project(JsonObject issue, List<string>? fields)
  {
    var copy = (JsonObject)issue.DeepClone();
    var all = (JsonObject)copy["fields"]!;
    // Field names are matched literally, so Jira's special values such as *all or *navigable
    // remove every field here instead of selecting a set of them.
    if (fields is not null)
      foreach (string name in all.Select(p => p.Key).ToList())
        if (!fields.Contains(name))
          all.Remove(name);
    return copy;
  }

  private static JsonObject UserJson((string Id, string Name, string Email) user) =>
    new() { ["accountId"] = user.Id, ["displayName"] = user.Name, ["emailAddress"] = user.Email };

  private static void Reply(HttpListenerContext context, int status, JsonNode body)
  {
    byte[] bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
  }

  private static void ReplyText(HttpListenerContext context, int status, string text)
  {
    byte[] bytes = Encoding.UTF8.GetBytes(text);
    context.Response.StatusCode = status;
    context.Response.ContentType = "text/plain";
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
  }

  private readonly HttpListener m_listener;
  private readonly Task m_loop;
  private readonly List<JsonObject> m_issues = new();
  private readonly (string Id, string Name, string Email)[] m_users =
    [("acc-ada", "Ada Lovelace", EMAIL), ("acc-bob", "Bob Builder", "bob@example.org")];
  private readonly (string Id, string Name, bool Subtask)[] m_issueTypes =
    [("10001", "Task", false), ("10002", "Bug", false), ("10003", "Sub-task", true)];
}
