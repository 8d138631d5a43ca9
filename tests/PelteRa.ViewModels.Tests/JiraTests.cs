using PelteRa.Interop.Jira;
using PelteRa.Models.Common.Attributes.Values;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Components.StructuredDocuments.Items;
using PelteRa.Models.Projects;
using PelteRa.ViewModels.Services.Jira;

namespace PelteRa.ViewModels.Tests;

/// <summary>The document half of the Jira jobs, fed what the Jira client fetched (the client is tested in PelteRa.Interop.Jira).</summary>
public sealed class JiraTests
{
    private static JiraIssue Issue(string key, string status, string? assignee = null) =>
        new(key, "Summary of " + key, status, "new", assignee!, "High", "Bug", DateTimeOffset.UnixEpoch);

    private static string? Choice(IStructuredDocumentItem item, string column) =>
        (item.AttributeValues.Single(a => a.Name == column) as ISelectionAttributeValue)?.Value.SelectedChoices.SingleOrDefault()?.Name;

    // The first import creates the document under its folder; importing again updates rows in place by key,
    // adds the new issue and keeps (and reports) the row the query no longer returns.
    [Fact]
    public void ReimportUpdatesRowsByKeyAddsNewAndKeepsVanished()
    {
        using var scratch = new ScratchProject();
        var options = new JiraImportOperations.ImportOptions("project = ABC", 50, "Bugs", "Jira", "ABC");

        var first = JiraImportOperations.ImportFetched(scratch.Project, new([Issue("ABC-1", "Open"), Issue("ABC-2", "Open")], []), options);
        var second = JiraImportOperations.ImportFetched(scratch.Project, new([Issue("ABC-1", "Done"), Issue("ABC-3", "Open")], []), options);

        Assert.Equal((true, 2), (first.CreatedDocument, first.Added));
        Assert.Equal("Refreshed 'Bugs': 1 updated, 1 added, 1 no longer matching (kept).", JiraImportOperations.Summarize(second));
        var folder = scratch.Project.Items.OfType<IFolder>().Single(f => f.Name == "Jira");
        var document = (IStructuredDocument)folder.Items.OfType<IFile>().Single().Document!;
        Assert.Equal(new[] { "ABC-1", "ABC-2", "ABC-3" }, document.Items.Select(JiraSyncOperations.LinkedKey));
        Assert.Equal("Done", Choice(document.Items[0], JiraSyncOperations.STATUS_COLUMN));
        Assert.Equal("No one", Choice(document.Items[0], JiraSyncOperations.ASSIGNEE_COLUMN));
    }

    // A row of an ordinary document is linked from a pasted issue URL; a refresh writes the issue's status
    // and assignee into it, seeds the assignee choices with their account ids (what pushing an assignee sends), and
    // reports the linked key Jira no longer returns.
    [Fact]
    public void LinkedRowsTakeStatusAndAssigneeOnRefresh()
    {
        using var scratch = new ScratchProject();
        IStructuredDocument spec = scratch.NewDocument("Spec", ("R-1", "Brake"), ("R-2", "Steer"));
        JiraSyncOperations.LinkItem(spec, spec.Items[0], JiraSyncOperations.TryParseIssueKey("https://acme.atlassian.net/browse/abc-7?focus=1")!);
        JiraSyncOperations.LinkItem(spec, spec.Items[1], JiraSyncOperations.TryParseIssueKey("9", "abc")!);

        var linked = JiraSyncOperations.CollectLinkedRows(scratch.Project);
        var fetched = new JiraSyncOperations.RefreshFetch(new Dictionary<string, JiraIssue> { ["ABC-7"] = Issue("ABC-7", "In Progress", "Ann") },
            [new JiraUser("acc-ann", "Ann", null)], []);
        var result = JiraSyncOperations.ApplyRefresh(linked, fetched);

        Assert.Equal(new[] { "ABC-7", "ABC-9" }, linked.Select(l => l.Key));
        Assert.Equal(("In Progress", "Ann"), (Choice(spec.Items[0], JiraSyncOperations.STATUS_COLUMN), Choice(spec.Items[0], JiraSyncOperations.ASSIGNEE_COLUMN)));
        Assert.True(JiraSyncOperations.TryResolveAssigneeAccount(spec.Items[0], "Ann", out string? account));
        Assert.Equal("acc-ann", account);
        Assert.Equal("Refreshed 1 linked item(s) across 1 document(s); 1 key(s) could not be resolved.", result.Log[0]);
        Assert.Contains(result.Log, l => l.StartsWith("ABC-9:"));
        Assert.Equal(new[] { spec.File.ProjectRelativePath }, result.TouchedDocumentPaths);
    }
}
