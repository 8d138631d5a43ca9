using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace PelteRa.Interop.Jira;

/// <summary>A thin client over the Jira Cloud REST API (v3).</summary>
/// <remarks>
/// <para>The narrow subset PelteRa needs — the signed-in user, issue reads, JQL search
/// and counts, projects, assignment, creation, remote links and deletion. Authentication
/// is Basic with "email:api-token"; issue descriptions travel as raw ADF (Atlassian
/// Document Format) documents. Rate-limit responses (HTTP 429) are retried once after the
/// Retry-After delay, capped so a long stall cannot sit in the UI flow.</para>
/// </remarks>
public sealed class JiraClient : IDisposable
{
  /// <summary>The issue fields each request pulls.</summary>
  private const string FIELDS = "summary,status,assignee,priority,issuetype,updated";

  /// <summary>The extended field set — adds the body, reporter, creation time, and labels.</summary>
  private const string DETAILED_FIELDS = "summary,status,assignee,priority,issuetype,updated,description,reporter,created,labels";

  /// <summary>Creates a client for <paramref name="baseUrl"/> authenticated as the email/token pair.</summary>
  /// <param name="baseUrl">The Jira Cloud site URL; scheme and a trailing slash are normalised.</param>
  /// <param name="email">The Atlassian account's email address.</param>
  /// <param name="apiToken">The Atlassian API token the pair authenticates.</param>
  public JiraClient(string baseUrl, string email, string apiToken)
  {
    BaseUrl = NormalizeBaseUrl(baseUrl);
    // The 30s timeout applies to each attempt separately, so a retried call can take longer in
    // total.
    m_http = new HttpClient { BaseAddress = new Uri(BaseUrl), Timeout = TimeSpan.FromSeconds(30) };
    // Both parts are trimmed so pasted whitespace does not end up inside the Basic credential.
    var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{email.Trim()}:{apiToken.Trim()}"));
    m_http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentials);
    m_http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
  }

  /// <summary>The normalised site URL (scheme plus host, no trailing slash).</summary>
  public string BaseUrl { get; }

  /// <summary>The account the API token authenticates — a verification and display probe.</summary>
  public async Task<JiraUser> GetMyselfAsync(CancellationToken cancellationToken = default)
  {
    var node = await GetJsonAsync("/rest/api/3/myself", cancellationToken).ConfigureAwait(false);
    return new JiraUser(
      node["accountId"]?.GetValue<string>() ?? string.Empty,
      node["displayName"]?.GetValue<string>() ?? string.Empty,
      node["emailAddress"]?.GetValue<string>());
  }

  /// <summary>Reads one issue by key (e.g. "PROJ-123"), or null when no such issue exists.</summary>
  public async Task<JiraIssue?> GetIssueAsync(string key, CancellationToken cancellationToken = default)
  {
    try {
      // The key is trimmed and escaped so a pasted value cannot alter the path or query.
      var node = await GetJsonAsync($"/rest/api/3/issue/{Uri.EscapeDataString(key.Trim())}?fields={FIELDS}", cancellationToken).ConfigureAwait(false);
      return ParseIssue(node);
    }
    catch (JiraApiException exception) when (exception.StatusCode == HttpStatusCode.NotFound) {
      // Only a 404 maps to null. Every other failure still propagates as a JiraApiException.
      return null;
    }
  }

  /// <summary>Runs a JQL query, returning at most <paramref name="maxTotal"/> issues across pages.</summary>
  /// <param name="detailed">When true, pulls the extended field set (body, reporter, created,
  /// labels).</param>
  public async Task<IReadOnlyList<JiraIssue>> SearchAsync(string jql, int maxTotal = 500, bool detailed = false, CancellationToken cancellationToken = default)
  {
    var all = new List<JiraIssue>();
    string? nextPageToken = null;
    var fields = detailed ? DETAILED_FIELDS : FIELDS;
    // The do loop always sends at least one request, even before any count check.
    do {
      var body = new JsonObject {
        ["jql"] = jql,
        // Jira caps a page at 100.
        ["maxResults"] = Math.Min(100, maxTotal - all.Count),
        ["fields"] = new JsonArray(fields.Split(',').Select(f => (JsonNode?) f).ToArray()),
      };
      if (nextPageToken != null)
        body["nextPageToken"] = nextPageToken;
      var node = await PostJsonAsync("/rest/api/3/search/jql", body, cancellationToken).ConfigureAwait(false);
      // A response without an issues array counts as an empty page. Non-object entries are
      // skipped.
      foreach (var item in node["issues"] as JsonArray ?? new JsonArray())
        if (item is JsonObject issue)
          all.Add(ParseIssue(issue));
      nextPageToken = node["nextPageToken"]?.GetValue<string>();
    } while (nextPageToken != null && all.Count < maxTotal);
    return all;
  }

  /// <summary>The users assignable to work in <paramref name="projectKey"/>, read in pages of 50.</summary>
  public async Task<IReadOnlyList<JiraUser>> GetAssignableUsersAsync(string projectKey, int maxTotal = 200, CancellationToken cancellationToken = default)
  {
    var all = new List<JiraUser>();
    var startAt = 0;
    // The cap is checked per page, so the result can exceed maxTotal by up to 49 users.
    while (all.Count < maxTotal) {
      // The offset is copied so the request factory, which may run twice on a 429 retry, always
      // builds the same page.
      var pageFrom = startAt;
      var node = await SendNodeAsync(() =>
        new HttpRequestMessage(HttpMethod.Get,
          $"/rest/api/3/user/assignable/search?project={Uri.EscapeDataString(projectKey.Trim())}&startAt={pageFrom}&maxResults={50}"),
        cancellationToken).ConfigureAwait(false);
      // A non-array response, including an empty body, ends paging with whatever was gathered so
      // far.
      if (node is not JsonArray array)
        break;
      foreach (var item in array)
        if (item is JsonObject user)
          all.Add(new JiraUser(
            user["accountId"]?.GetValue<string>() ?? string.Empty,
            user["displayName"]?.GetValue<string>() ?? string.Empty,
            user["emailAddress"]?.GetValue<string>()));
      // A page shorter than 50 is the last one. An exact multiple of 50 costs one extra request
      // that comes back empty.
      if (array.Count < 50)
        break;
      startAt += 50;
    }
    return all;
  }

  /// <summary>Assigns the issue to <paramref name="accountId"/>.</summary>
  public async Task AssignIssueAsync(string key, string accountId, CancellationToken cancellationToken = default)
  {
    var body = new JsonObject { ["accountId"] = accountId };
    // The response body is ignored. Only a non-success status matters, and it throws.
    await SendNodeAsync(
      () => new HttpRequestMessage(
        HttpMethod.Put,
        $"/rest/api/3/issue/{Uri.EscapeDataString(key.Trim())}/assignee") {
        Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
      },
      cancellationToken).ConfigureAwait(false);
  }

  /// <summary>An estimated issue count for <paramref name="jql"/>.</summary>
  public async Task<int> CountAsync(string jql, CancellationToken cancellationToken = default)
  {
    const string path = "/rest/api/3/search/approximate-count";
    var body = new JsonObject { ["jql"] = jql };
    var node = await PostJsonAsync(path, body, cancellationToken).ConfigureAwait(false);
    // A response without a count reads as zero.
    return node["count"]?.GetValue<int>() ?? 0;
  }

  /// <summary>Reads one project's metadata, including its issue types.</summary>
  public async Task<JiraProject> GetProjectAsync(string projectKey, CancellationToken cancellationToken = default)
  {
    var node = await GetJsonAsync($"/rest/api/3/project/{Uri.EscapeDataString(projectKey.Trim())}", cancellationToken).ConfigureAwait(false);
    var issueTypes = new List<JiraIssueType>();
    if (node["issueTypes"] is JsonArray types)
      foreach (var type in types)
        if (type is JsonObject issueType)
          issueTypes.Add(new JiraIssueType(
            issueType["id"]?.GetValue<string>() ?? string.Empty,
            issueType["name"]?.GetValue<string>() ?? string.Empty,
            issueType["subtask"]?.GetValue<bool>() ?? false));
    return new JiraProject(
      node["key"]?.GetValue<string>() ?? projectKey,
      node["name"]?.GetValue<string>() ?? string.Empty,
      node["style"]?.GetValue<string>() ?? string.Empty,
      issueTypes);
  }

  /// <summary>Creates an issue and returns its assigned key ("PROJ-123").</summary>
  public async Task<string> CreateIssueAsync(JiraIssueDraft draft, CancellationToken cancellationToken = default)
  {
    var fields = new JsonObject {
      ["project"] = new JsonObject { ["key"] = draft.ProjectKey },
      ["issuetype"] = new JsonObject { ["id"] = draft.IssueTypeId },
      ["summary"] = draft.Summary,
    };
    if (draft.DescriptionAdf is not null)
      // A JsonNode can have only one parent, so the draft's document is cloned.
      fields["description"] = draft.DescriptionAdf.DeepClone();
    if (draft.AssigneeAccountId is not null)
      fields["assignee"] = new JsonObject { ["accountId"] = draft.AssigneeAccountId };
    var node = await PostJsonAsync("/rest/api/3/issue", new JsonObject { ["fields"] = fields }, cancellationToken).ConfigureAwait(false);
    // A 2xx response without a key is still treated as failure. The exception carries status 200
    // to mark it.
    return node["key"]?.GetValue<string>()
      ?? throw new JiraApiException(HttpStatusCode.OK, "the create response carried no issue key");
  }

  /// <summary>Attaches a remote link to an issue.</summary>
  public async Task AddRemoteLinkAsync(string key, string globalId, string url, string title, string? summary, CancellationToken cancellationToken = default)
  {
    var remoteObject = new JsonObject {
      ["url"] = url,
      ["title"] = title,
    };
    // An empty summary is omitted entirely rather than sent as "".
    if (!string.IsNullOrEmpty(summary))
      remoteObject["summary"] = summary;
    var body = new JsonObject {
      ["globalId"] = globalId,
      ["application"] = new JsonObject { ["type"] = "com.dralemex.peltera", ["name"] = "PelteRa" },
      ["relationship"] = "implements",
      ["object"] = remoteObject,
    };
    await PostJsonAsync($"/rest/api/3/issue/{Uri.EscapeDataString(key.Trim())}/remotelink", body, cancellationToken).ConfigureAwait(false);
  }

  /// <summary>Deletes an issue together with its subtasks.</summary>
  public async Task DeleteIssueAsync(string key, CancellationToken cancellationToken = default)
  {
    // deleteSubtasks is mandatory when the issue has children — leaving it off 400s any
    // issue that already has subtasks.
    await SendNodeAsync(
      () => new HttpRequestMessage(HttpMethod.Delete, $"/rest/api/3/issue/{Uri.EscapeDataString(key.Trim())}?deleteSubtasks=true"),
      cancellationToken).ConfigureAwait(false);
  }

  /// <summary>The browsable URL for an issue key.</summary>
  public string BrowseUrl(string key) => $"{BaseUrl}/browse/{key.Trim()}";

  /// <summary>Releases the underlying HTTP client.</summary>
  public void Dispose() => m_http.Dispose();

  #region Parsing

  private static JiraIssue ParseIssue(JsonObject o)
  {
    var fields = o["fields"] as JsonObject;
    var status = fields?["status"] as JsonObject;
    // A missing or unparsable timestamp becomes null instead of throwing.
    DateTimeOffset? updated = DateTimeOffset.TryParse(fields?["updated"]?.GetValue<string>(), out var u) ? u : null;
    DateTimeOffset? created = DateTimeOffset.TryParse(fields?["created"]?.GetValue<string>(), out var c) ? c : null;
    // Labels stay null when the field was not requested, so "not fetched" is distinguishable from
    // an empty list. Blank labels are dropped.
    var labels = fields?["labels"] is JsonArray labelArray
      ? labelArray.Select(l => l?.GetValue<string>() ?? string.Empty).Where(l => l.Length > 0).ToList()
      : null;
    return new JiraIssue(
      o["key"]?.GetValue<string>() ?? string.Empty,
      fields?["summary"]?.GetValue<string>() ?? string.Empty,
      status?["name"]?.GetValue<string>() ?? string.Empty,
      (status?["statusCategory"] as JsonObject)?["name"]?.GetValue<string>() ?? string.Empty,
      (fields?["assignee"] as JsonObject)?["displayName"]?.GetValue<string>(),
      (fields?["priority"] as JsonObject)?["name"]?.GetValue<string>(),
      (fields?["issuetype"] as JsonObject)?["name"]?.GetValue<string>() ?? string.Empty,
      updated,
      // The raw ADF document, cloned so the returned issue does not share a parent
      // with the response it was read from.
      (fields?["description"] as JsonObject)?.DeepClone(),
      (fields?["reporter"] as JsonObject)?["displayName"]?.GetValue<string>(),
      created,
      labels);
  }

  /// <summary>Sends a GET and returns the response as a JSON object (empty when it is not one).</summary>
  private async Task<JsonObject> GetJsonAsync(string path, CancellationToken ct)
    => (await SendNodeAsync(() => new HttpRequestMessage(HttpMethod.Get, path), ct).ConfigureAwait(false)) as JsonObject ?? new JsonObject();

  private async Task<JsonObject> PostJsonAsync(string path, JsonObject body, CancellationToken ct)
    => (await SendNodeAsync(() => new HttpRequestMessage(HttpMethod.Post, path) {
      Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
    }, ct).ConfigureAwait(false)) as JsonObject ?? new JsonObject();

  /// <summary>The request/parse spine: authenticated send, one 429 retry honouring
  /// Retry-After, non-2xx → JiraApiException carrying Jira's errorMessages, JSON parse.</summary>
  private async Task<JsonNode?> SendNodeAsync(Func<HttpRequestMessage> makeRequest, CancellationToken ct)
  {
    for (var attempt = 0; ; attempt++) {
      // A fresh request is built on every attempt because an HttpRequestMessage cannot be sent
      // twice. This is why every caller passes a factory rather than a ready message.
      using var request = makeRequest();
      using var response = await m_http.SendAsync(request, ct).ConfigureAwait(false);
      // Only the first attempt may retry. A second 429 falls through to the non-success branch and
      // surfaces as a JiraApiException.
      if (response.StatusCode == HttpStatusCode.TooManyRequests && attempt == 0) {
        // One backed-off retry. Bounded at 15s so a hostile or confused Retry-After cannot
        // freeze the connect flow.
        // Retry-After is read as delta-seconds; the HTTP-date form falls back to 2s.
        var delaySeconds = response.Headers.RetryAfter?.Delta?.TotalSeconds ?? 2;
        // The wait honours the token, so a cancelled caller is not held for the back-off. For
        // example, Retry-After: 120 waits 15s, and a missing header waits 2s.
        await Task.Delay(TimeSpan.FromSeconds(Math.Min(delaySeconds, 15)), ct).ConfigureAwait(false);
        continue;
      }
      // The body is read before the status check so a failing response can still contribute Jira's
      // own message.
      var content = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
      if (!response.IsSuccessStatusCode)
        throw new JiraApiException(response.StatusCode, ExtractErrorMessage(content));
      // An empty or whitespace body yields null rather than a parse error. The PUT and DELETE
      // calls rely on this, since they read no result.
      return string.IsNullOrWhiteSpace(content) ? null : JsonNode.Parse(content);
    }
  }

  /// <summary>Jira error bodies carry an errorMessages array — surface its readable
  /// entries; anything else degrades to the raw (bounded) body.</summary>
  private static string ExtractErrorMessage(string content)
  {
    try {
      if (JsonNode.Parse(content) is JsonObject o
        && o["errorMessages"] is JsonArray messages && messages.Count > 0) {
        // Null and empty entries are dropped. If none remain, the raw body is used instead of an
        // empty message.
        var parts = messages.Select(m => m?.GetValue<string>()).Where(m => !string.IsNullOrEmpty(m)).ToList();
        if (parts.Count > 0)
          return string.Join("; ", parts!);
      }
    }
    catch (System.Text.Json.JsonException) { }
    // Non-JSON bodies, or JSON without readable errorMessages, are cut to their first 300
    // characters to keep the exception message bounded.
    return content.Length <= 300 ? content : content[..300];
  }

  #endregion Parsing

  #region Helpers

  private static string NormalizeBaseUrl(string baseUrl)
  {
    // Trailing slashes are removed before the scheme check. A bare host such as "x.atlassian.net/"
    // still gets https prepended.
    var normalized = baseUrl.Trim().TrimEnd('/');
    // The "http" prefix test also matches "https", so only scheme-less input is changed.
    if (!normalized.StartsWith("http", StringComparison.OrdinalIgnoreCase))
      normalized = "https://" + normalized;
    // Truncate at any path the caller pasted (a browser URL often carries one) — every
    // endpoint here is rooted at "/rest/api/3/", so a trailing path would 404 every call.
    return new Uri(normalized).GetLeftPart(UriPartial.Authority);
  }

  #endregion Helpers

  private readonly HttpClient m_http;
}

/// <summary>The Jira service's typed error — surfaced verbatim so the caller can show
/// what Jira said rather than a generic transport failure.</summary>
public sealed class JiraApiException : Exception
{
  /// <summary>Creates an exception carrying the failing response's status and a display message.</summary>
  public JiraApiException(HttpStatusCode statusCode, string message)
    : base($"Jira answered {(int)statusCode}: {message}")
    => StatusCode = statusCode;

  /// <summary>The failing HTTP response's status code.</summary>
  public HttpStatusCode StatusCode { get; }
}
