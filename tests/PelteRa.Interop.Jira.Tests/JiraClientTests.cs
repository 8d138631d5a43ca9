using System.Net;
using System.Text.Json.Nodes;
using JiraServer;
using PelteRa.Models.Common.RichText;

namespace PelteRa.Interop.Jira.Tests;

/// <summary>
/// The Jira connection, issue search, creation and assignment through JiraClient against the
/// Jira stand-in, reached through the site URL the user enters.
/// </summary>
public sealed class JiraClientTests : IDisposable
{
  private readonly JiraStandIn m_site = new();
  private readonly string m_dir = Directory.CreateTempSubdirectory("peltera-jira-").FullName;

  public void Dispose()
  {
    m_site.Dispose();
    Directory.Delete(m_dir, true);
  }

  private JiraClient Client(string token = JiraStandIn.TOKEN) => new(m_site.SiteUrl, JiraStandIn.EMAIL, token);

  // The binding saved with the project (a pasted browser URL) loads back; the client built from
  // it reaches the site with padded email/token and signs in; a wrong token is refused with Jira's
  // text; an unreadable binding file reads as none.
  [Fact]
  public async Task SiteEmailAndTokenConnectAndWrongTokenIsRefused()
  {
    new JiraProjectBinding(m_site.SiteUrl + "/jira/software/projects/PR/boards/1", JiraStandIn.PROJECT_KEY).Save(m_dir);
    JiraProjectBinding binding = JiraProjectBinding.Load(m_dir)!;
    Assert.Equal(JiraStandIn.PROJECT_KEY, binding.ProjectKey);

    using var client = new JiraClient(binding.BaseUrl, " " + JiraStandIn.EMAIL + " ", JiraStandIn.TOKEN + "\n");
    Assert.Equal(m_site.SiteUrl, client.BaseUrl);
    JiraUser me = await client.GetMyselfAsync();
    Assert.Equal(("acc-ada", "Ada Lovelace"), (me.AccountId, me.DisplayName));

    using var wrong = new JiraClient(binding.BaseUrl, JiraStandIn.EMAIL, "stale-token");
    var refused = await Assert.ThrowsAsync<JiraApiException>(() => wrong.GetMyselfAsync());
    Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
    Assert.Equal("Jira answered 401: Client must be authenticated to access this resource.", refused.Message);

    File.WriteAllText(Path.Combine(m_dir, JiraProjectBinding.FILE_NAME), "{ not json");
    Assert.Null(JiraProjectBinding.Load(m_dir));
  }

  // A JQL search reads the issues with their fields; the detailed set adds body, reporter and
  // labels; the ADF body becomes the model's rich text; the project's assignable users are listed.
  [Fact]
  public async Task JqlSearchReadsIssuesWithFieldsRichTextAndUsers()
  {
    using JiraClient client = Client();
    const string adf = """
      {"type":"doc","version":1,"content":[
        {"type":"paragraph","content":[{"type":"text","text":"Must "},{"type":"text","text":"hold","marks":[{"type":"strong"}]},
          {"type":"text","text":" spec","marks":[{"type":"link","attrs":{"href":"https://example.org/spec"}}]}]},
        {"type":"bulletList","content":[{"type":"listItem","content":[{"type":"paragraph","content":[{"type":"text","text":"one"}]}]}]}]}
      """;
    await client.CreateIssueAsync(new JiraIssueDraft("PR", "10002", "Crash on save", JsonNode.Parse(adf), "acc-bob"));
    await client.CreateIssueAsync(new JiraIssueDraft("PR", "10001", "Write docs"));

    IReadOnlyList<JiraIssue> issues = await client.SearchAsync("project = PR", detailed: true);
    Assert.Equal(new[] { "PR-1", "PR-2" }, issues.Select(i => i.Key));
    JiraIssue bug = issues[0];
    Assert.Equal(("Crash on save", "To Do", "To Do", "Bob Builder", "Medium", "Bug", "Ada Lovelace"),
                 (bug.Summary, bug.Status, bug.StatusCategory, bug.Assignee, bug.Priority, bug.IssueType, bug.Reporter));
    Assert.NotNull(bug.Created);
    Assert.Empty(bug.Labels);
    Assert.Null(issues[1].Assignee);

    RichTextSection text = AdfRichText.ToSection(bug.Description, out bool lossy);
    Assert.False(lossy);
    var paragraph = (RichTextParagraph)text.Blocks[0];
    Assert.True(((RichTextRun)paragraph.Contents[1]).Bold);
    Assert.Equal("https://example.org/spec", ((RichTextHyperlink)paragraph.Contents[2]).Target);
    Assert.Equal(ERichTextListType.Bullet, ((RichTextList)text.Blocks[1]).ListType);
    Assert.Equal("Must hold spec\n• one", AdfRichText.ToPlainText(text));

    JiraIssue brief = Assert.Single(await client.SearchAsync("key = PR-1"));
    Assert.Null(brief.Labels);
    Assert.Null(brief.Description);

    Assert.Equal(new[] { "Ada Lovelace", "Bob Builder" }, (await client.GetAssignableUsersAsync("PR")).Select(u => u.DisplayName));
  }

  // An issue is created from the project's issue type with a rich-text body, assigned, and read
  // back; an unknown key reads as none; a refused create carries Jira's answer.
  [Fact]
  public async Task CreatedIssueIsAssignedAndReadBack()
  {
    using JiraClient client = Client();
    JiraProject project = await client.GetProjectAsync("PR");
    JiraIssueType task = project.IssueTypes.Single(t => t.Name == "Task");
    Assert.False(task.IsSubtask);

    var body = new RichTextSection();
    var list = new RichTextList { ListType = ERichTextListType.Numbered };
    var item = new RichTextListItem();
    var line = new RichTextParagraph();
    line.Contents.Add(new RichTextRun("first step"));
    item.Blocks.Add(line);
    list.Items.Add(item);
    body.Blocks.Add(list);
    string key = await client.CreateIssueAsync(new JiraIssueDraft(project.Key, task.Id, "Add export", AdfRichText.ToAdf(body, out _)));
    await client.AssignIssueAsync(key, "acc-bob");

    JiraIssue issue = (await client.GetIssueAsync(key))!;
    Assert.Equal(("PR-1", "Add export", "Task", "Bob Builder"), (issue.Key, issue.Summary, issue.IssueType, issue.Assignee));
    Assert.Equal("1. first step", AdfRichText.ToPlainText((await client.SearchAsync("key = " + key, detailed: true))[0].Description));
    Assert.Equal(m_site.SiteUrl + "/browse/PR-1", client.BrowseUrl(" PR-1 "));
    Assert.Null(await client.GetIssueAsync("PR-99"));

    var refused = await Assert.ThrowsAsync<JiraApiException>(() => client.CreateIssueAsync(new JiraIssueDraft("PR", task.Id, " ")));
    Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
    Assert.Contains("You must specify a summary of the issue.", refused.Message);
  }

  // Search follows the next-page token until the results run out or the cap is reached.
  [Theory]
  [InlineData(500, 3)]
  [InlineData(1, 1)]
  public async Task SearchPagesUntilExhaustedOrCapped(int maxTotal, int expected)
  {
    using JiraClient client = Client();
    foreach (string summary in new[] { "a", "b", "c" })
      await client.CreateIssueAsync(new JiraIssueDraft("PR", "10001", summary));
    m_site.PageSize = 2;

    IReadOnlyList<JiraIssue> found = await client.SearchAsync("project = PR", maxTotal);
    Assert.Equal(new[] { "a", "b", "c" }.Take(expected), found.Select(i => i.Summary));
  }
}
