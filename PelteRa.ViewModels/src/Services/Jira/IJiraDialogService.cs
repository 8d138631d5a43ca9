/*
 * Jira dialogs for project settings and issue-key entry, plus issue creation and import, which are
 * driven by their view models.
 */
using PelteRa.ViewModels.Dialogs.Jira;

namespace PelteRa.ViewModels.Services.Jira;

public interface IJiraDialogService
{
    void ShowJiraSettings(string projectRoot);

    string? PromptIssueKey(string? currentKey, string projectKey);

    bool ShowCreateIssue(JiraCreateIssueVM viewModel);

    bool ShowImport(JiraImportVM viewModel);
}
