using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace PelteRa.Interop.Jira {

  /// <summary>
  /// One Jira issue, normalised. Description is the raw ADF tree as a
  /// JSON node, with no markdown conversion.
  /// </summary>
  public sealed record JiraIssue(
    string Key,
    string Summary,
    string Status,
    string StatusCategory,
    string Assignee,
    string Priority,
    string IssueType,
    System.DateTimeOffset? Updated,
    JsonNode Description = null,
    string Reporter = null,
    System.DateTimeOffset? Created = null,
    IReadOnlyList<string> Labels = null);

  /// <summary>
  /// One search page of issues and the token for the next page.
  /// </summary>
  public sealed record JiraSearchPage(
    IReadOnlyList<JiraIssue> Issues,
    string NextPageToken);

  /// <summary>
  /// An issue type: its id, its name and whether it nests under a parent.
  /// </summary>
  public sealed record JiraIssueType(
    string Id,
    string Name,
    bool IsSubtask);

  /// <summary>
  /// A project with its allowed issue types and style (classic vs
  /// team-managed).
  /// </summary>
  public sealed record JiraProject(
    string Key,
    string Name,
    string Style,
    IReadOnlyList<JiraIssueType> IssueTypes);

  /// <summary>
/// A new issue's worth of fields. DescriptionAdf is already an ADF tree.
/// </summary>
public sealed record JiraIssueDraft(
    string ProjectKey,
    string IssueTypeId,
    string Summary,
    JsonNode DescriptionAdf = null,
    string AssigneeAccountId = null);
}
