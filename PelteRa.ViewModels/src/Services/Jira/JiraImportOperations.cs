using Utilities.DotNet.Collections;

using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Values;
using PelteRa.Models.Common.RichText;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Components.StructuredDocuments.Items;
using PelteRa.Models.Projects;
using PelteRa.Interop.Jira;

namespace PelteRa.ViewModels.Services.Jira;

/// <summary>
/// Runs a Jira query and lands the results in a project as a structured document, one row per
/// issue. Rows are matched by issue key, so a later run refreshes them in place, and a row the
/// query no longer returns is kept and reported rather than removed.
///
/// Jira hands descriptions back as an Atlassian Document Format tree. <see cref="AdfRichText"/>
/// converts that tree into a <see cref="RichTextSection"/>; descriptions that could not be
/// converted in full are counted and reported rather than passed over unnoticed.
/// </summary>
public static class JiraImportOperations
{
    #region Columns

    public const string ITEM_TYPE_NAME = "Jira Issue";

    public const string KEY_COLUMN = "Key";

    public const string SUMMARY_COLUMN = "Summary";

    public const string CONTENTS_COLUMN = "Contents";

    public const string TYPE_COLUMN = "Issue Type";

    public const string PRIORITY_COLUMN = "Priority";

    public const string LABELS_COLUMN = "Labels";

    public const string REPORTER_COLUMN = "Reporter";

    public const string CREATED_COLUMN = "Created";

    public const string UPDATED_COLUMN = "Updated";

    #endregion

    /// <summary>Runs the query and builds the document. Network-bound; the caller owns <paramref name="client"/>'s lifetime.</summary>
    /// <param name="project">The project to publish into.</param>
    /// <param name="client">A configured, connected client.</param>
    /// <param name="options">Query and destination.</param>
    /// <returns>What was built.</returns>
    public static async Task<ImportResult> ImportAsync(IProject project, JiraClient client, ImportOptions options)
    {
        Fetched fetched = await FetchAsync(client, options);

        return ImportFetched(project, fetched, options);
    }

    /// <summary>
    /// Runs the network half: the query and the project's people. Kept apart from
    /// <see cref="ImportFetched"/> so that everything that blocks on Jira is done before the
    /// model is touched, and the model is only edited on the main thread.
    /// </summary>
    /// <param name="client">A configured, connected client.</param>
    /// <param name="options">Query and destination.</param>
    /// <returns>What Jira returned.</returns>
    public static async Task<Fetched> FetchAsync(JiraClient client, ImportOptions options)
    {
        // MaxIssues caps how many issues come back; a refresh only sees that many, and the rest
        // are reported as no longer matching.
        IReadOnlyList<JiraIssue> issues = await client.SearchAsync(options.Jql, options.MaxIssues, true);

        IReadOnlyList<JiraUser> assignable = [];

        try
        {
            if (!string.IsNullOrWhiteSpace(options.ProjectKey))
            {
                // At most 200 assignable users are requested.
                assignable = await client.GetAssignableUsersAsync(options.ProjectKey, 200);
            }
        }
        catch (Exception)
        {
            // The people list only feeds a choice attribute's allowed values. Without it the
            // report is still complete — the attribute simply offers no people to choose from.
        }

        return new Fetched(issues, assignable);
    }

    /// <summary>Builds the document from an already-fetched answer. Main thread only.</summary>
    /// <param name="project">The project to publish into.</param>
    /// <param name="fetched">What <see cref="FetchAsync"/> returned.</param>
    /// <param name="options">Query and destination.</param>
    /// <returns>What was built.</returns>
    public static ImportResult ImportFetched(IProject project, Fetched fetched, ImportOptions options)
    {
        IReadOnlyList<JiraIssue> issues = fetched.Issues;

        IReadOnlyList<JiraUser> assignable = fetched.Assignable;

        List<string> log = [];

        IProjectItemContainer folder = ResolveFolder(project, options.OutputFolder);

        string name = SanitizeFileName(options.DocumentName);

        // Only files created in the application are considered, and the match ignores case and
        // extension, so "Report.x" and "report" name the same target.
        IFile? existing = folder
            .Items.OfType<IFile>()
            .FirstOrDefault(f =>
                f.FileType == IFile.EFileType.StructuredDocument
                && string.Equals(Path.GetFileNameWithoutExtension(f.Name), name, StringComparison.OrdinalIgnoreCase)
            );

        IStructuredDocument document;

        IStructuredDocumentItemType rowType;

        bool createdDocument;

        // The document must be openable and actually structured; a file of the right name that
        // fails either test is treated as a blocker, not as the report.
        if (existing is { IsDocumentOpenable: true } && existing.Document is IStructuredDocument existingDocument)
        {
            // An existing document is kept and extended, never rebuilt: an attribute may already
            // carry a value nobody typed into its column, and that value must survive a refresh.
            document = existingDocument;

            rowType =
                document.Configuration.ItemTypes.FirstOrDefault(t => t.Name == ITEM_TYPE_NAME)
                ?? document.Configuration.ItemTypes.First();

            // Columns are added to the existing schema rather than replacing it, so columns and
            // values already there are kept.
            StructuredDocumentSchemaBuilder.AddAttributes(document, rowType, ColumnSpecs(issues));

            createdDocument = false;
        }
        else
        {
            if (existing != null)
            {
                // Something sits there but is not a structured document we can open. Refusing to
                // overwrite a file of unknown content is safer than guessing, and a report that
                // clobbers work is worse than one that reports it could not act.
                string intended = name;

                // Yields "Name (2)", "Name (3)" and so on, stopping at the first name no item in
                // the folder already uses.
                name = UniqueName(folder, name);

                log.Add($"'{intended}' exists but cannot be opened as a structured document — importing into '{name}' instead.");
            }

            existing = folder.CreateFile(name, IFile.EFileType.StructuredDocument);

            document = (IStructuredDocument)existing.Document!;

            // Empty the new document, then give it the issue type with its columns.
            foreach (IStructuredDocumentItem item in document.Items.ToList())
            {
                document.RemoveItem(item);
            }

            rowType = StructuredDocumentSchemaBuilder.AddItemType(document, ITEM_TYPE_NAME, ColumnSpecs(issues));

            createdDocument = true;
        }

        // Runs after the schema is in place on both paths, since it fills the assignee column's
        // allowed values.
        JiraSyncOperations.SeedAssigneeChoices(document, rowType, assignable);

        // Index existing rows by key so a refresh updates in place rather than appending a second
        // copy of every issue.
        var byKey = new Dictionary<string, IStructuredDocumentItem>(StringComparer.OrdinalIgnoreCase);

        foreach (IStructuredDocumentItem item in document.Items)
        {
            string? key = JiraSyncOperations.LinkedKey(item);

            // Only the first row carrying a given key is indexed; any later duplicate row is left
            // untouched and is never counted as gone.
            if (key != null && !byKey.ContainsKey(key))
            {
                byKey[key] = item;
            }
        }

        int added = 0;

        int updated = 0;

        int lossy = 0;

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (JiraIssue issue in issues)
        {
            // Keys are matched without regard to case, so "ABC-1" and "abc-1" in one answer count
            // as one issue and only the first is written. A blank key is skipped: it could never
            // be matched again on a later run.
            if (issue.Key.Length == 0 || !seen.Add(issue.Key))
            {
                continue;
            }

            if (!byKey.TryGetValue(issue.Key, out IStructuredDocumentItem? item))
            {
                item = document.CreateItem(rowType);

                document.AddItem(item);

                added++;
            }
            else
            {
                updated++;
            }

            if (Fill(item, issue))
            {
                lossy++;
            }
        }

        int gone = 0;

        foreach (KeyValuePair<string, IStructuredDocumentItem> held in byKey)
        {
            // A key counts as returned even if it only appeared as a later duplicate in the
            // answer, because the seen set is filled before any duplicate is skipped.
            if (!seen.Contains(held.Key))
            {
                // The query no longer returns it. Its row is reported rather than removed.
                gone++;

                log.Add($"{held.Key}: no longer matches the query — its row was kept as it was.");
            }
        }

        if (lossy > 0)
        {
            log.Add($"{lossy} description(s) used Jira content PelteRa cannot show (images, panels, code, colours…): the text was kept.");
        }

        // One save after all rows are written, so a failure part-way through leaves nothing saved
        // from this run.
        document.Save();

        return new ImportResult(name, existing.Name, existing.ProjectRelativePath, createdDocument, added, updated, gone, lossy, log);
    }

    /// <summary>A few words on what a result did, for the dialog that reports it.</summary>
    /// <param name="result">What <see cref="ImportFetched"/> returned.</param>
    /// <returns>One or two sentences.</returns>
    public static string Summarize(ImportResult result)
    {
        string summary = result.CreatedDocument
            ? $"Created '{result.DocumentName}' with {result.Added} issue(s)"
            : $"Refreshed '{result.DocumentName}': {result.Updated} updated, {result.Added} added";

        // For example: "Refreshed 'Bugs': 3 updated, 1 added, 2 no longer matching (kept)."
        return result.NoLongerMatching == 0 ? summary + "." : summary + $", {result.NoLongerMatching} no longer matching (kept).";
    }

    private static IReadOnlyList<StructuredDocumentSchemaBuilder.AttributeSpec> ColumnSpecs(IReadOnlyList<JiraIssue> issues)
    {
        return
        [
            new StructuredDocumentSchemaBuilder.AttributeSpec(KEY_COLUMN, EAttributeDataType.PlainText, null, 32, false, null, false, false),

            new StructuredDocumentSchemaBuilder.AttributeSpec(SUMMARY_COLUMN, EAttributeDataType.PlainText, null, 255, false, null, false, false),

            new StructuredDocumentSchemaBuilder.AttributeSpec(CONTENTS_COLUMN, EAttributeDataType.RichText, null, null, false, null, false, false),

            new StructuredDocumentSchemaBuilder.AttributeSpec(TYPE_COLUMN, EAttributeDataType.Selection, CleanChoices(issues.Select(i => i.IssueType)), null, false, null, false, true),

            new StructuredDocumentSchemaBuilder.AttributeSpec("Jira Status", EAttributeDataType.Selection, CleanChoices(issues.Select(i => i.Status)), null, false, null, false, true),

            // No choice list here: the choices are seeded from the project's assignable users.
            new StructuredDocumentSchemaBuilder.AttributeSpec("Jira Assignee", EAttributeDataType.Selection, null, null, false, null, false, true),

            new StructuredDocumentSchemaBuilder.AttributeSpec(PRIORITY_COLUMN, EAttributeDataType.Selection, CleanChoices(issues.Select(i => i.Priority)), null, false, null, false, true),

            // Free text rather than a choice: every issue carries its own labels, and a choice
            // would have to enumerate them all.
            new StructuredDocumentSchemaBuilder.AttributeSpec(LABELS_COLUMN, EAttributeDataType.PlainText, null, 255, false, null, false, false),

            new StructuredDocumentSchemaBuilder.AttributeSpec(REPORTER_COLUMN, EAttributeDataType.Selection, null, null, false, null, false, true),

            new StructuredDocumentSchemaBuilder.AttributeSpec(CREATED_COLUMN, EAttributeDataType.DateTime, null, null, false, null, false, false),

            new StructuredDocumentSchemaBuilder.AttributeSpec(UPDATED_COLUMN, EAttributeDataType.DateTime, null, null, false, null, false, false),

            // The column the sync engine links a row by
            new StructuredDocumentSchemaBuilder.AttributeSpec("Jira.Key", EAttributeDataType.PlainText, null, 64, true, null, false, false),
        ];
    }

    /// <summary>Writes one issue into a row.</summary>
    /// <param name="item">The row.</param>
    /// <param name="issue">The server's answer.</param>
    /// <returns>True when the description could not be shown in full.</returns>
    private static bool Fill(IStructuredDocumentItem item, JiraIssue issue)
    {
        JiraSyncOperations.SetText(item, KEY_COLUMN, issue.Key);

        // The key is written to both columns, so LinkedKey can find this row on the next run.
        JiraSyncOperations.SetText(item, "Jira.Key", issue.Key);

        JiraSyncOperations.SetText(item, SUMMARY_COLUMN, issue.Summary);

        bool lossy = false;

        // Only a rich-text value is written; if the Contents column has another type, the
        // description is skipped and not counted as lossy.
        if (item.AttributeValues.FirstOrDefault(a => a.Name == CONTENTS_COLUMN) is IRichTextAttributeValue section)
        {
            // The out flag is set when the conversion drops content. An absent
            // description gives an empty section, not an error.
            RichTextSection converted = issue.Description is not null ? AdfRichText.ToSection(issue.Description, out lossy) : new RichTextSection();

            // An empty section is given one blank paragraph so the rich-text value always holds at
            // least one block.
            if (converted.Blocks.Count == 0)
            {
                converted.Blocks.Add(new RichTextParagraph());
            }

            section.Value = converted;
        }

        JiraSyncOperations.SetChoiceOrText(item, TYPE_COLUMN, issue.IssueType);

        JiraSyncOperations.SetChoiceOrText(item, "Jira Status", issue.Status);

        // An unassigned issue is shown as "No one" instead of being left blank.
        JiraSyncOperations.SetChoiceOrText(item, "Jira Assignee", issue.Assignee ?? "No one");

        // A missing priority or reporter is written as an empty string, never as null.
        JiraSyncOperations.SetChoiceOrText(item, PRIORITY_COLUMN, issue.Priority ?? string.Empty);

        // Labels are joined into one text, for example ["ui", "login"] gives "ui, login".
        JiraSyncOperations.SetText(item, LABELS_COLUMN, issue.Labels is null ? string.Empty : string.Join(", ", issue.Labels));

        JiraSyncOperations.SetChoiceOrText(item, REPORTER_COLUMN, issue.Reporter ?? string.Empty);

        SetMomentOrText(item, CREATED_COLUMN, issue.Created);

        SetMomentOrText(item, UPDATED_COLUMN, issue.Updated);

        return lossy;
    }

    /// <summary>
    /// Formats a moment for a text column: local time, a fixed and sortable layout, and an empty
    /// string when there is no moment.
    /// </summary>
    /// <param name="moment">The server's answer.</param>
    /// <returns>The formatted text.</returns>
    private static string Stamp(DateTimeOffset? moment)
    {
        // A missing moment gives an empty string. For example, 2024-03-05T14:07Z shown in UTC+1
        // becomes "2024-03-05 15:07", with the same layout in every culture.
        return moment?.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
    }

    /// <summary>Sets a date column, or a text column of the same name.</summary>
    /// <param name="item">The row.</param>
    /// <param name="column">The attribute name.</param>
    /// <param name="moment">The moment, which may be absent.</param>
    private static void SetMomentOrText(IStructuredDocumentItem item, string column, DateTimeOffset? moment)
    {
        IAttributeValue? value = item.AttributeValues.FirstOrDefault(a => a.Name == column);

        // A column of any other type, or no column at all, is left as it was.
        switch (value)
        {
            case IDateTimeAttributeValue date:
                date.Value = Models.Common.Attributes.Datatypes.DateTimeAttributeFormat.FromOffset(moment);
                break;

            case IPlainTextAttributeValue text:
                text.Value = Stamp(moment);
                break;
        }
    }

    /// <summary>
    /// Walks a project to a folder, creating each missing level. An empty path is the project
    /// itself.
    /// </summary>
    /// <param name="project">The project.</param>
    /// <param name="outputFolder">A slash- or backslash-separated path, possibly empty.</param>
    /// <returns>The folder.</returns>
    private static IProjectItemContainer ResolveFolder(IProject project, string outputFolder)
    {
        IProjectItemContainer current = project;

        // Empty segments are dropped, so "a//b/" and "\a\b" both resolve to a then b.
        string[] parts = outputFolder.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);

        foreach (string part in parts)
        {
            // Each level is cleaned the same way as the document name, so a segment that is
            // entirely invalid characters becomes "Jira".
            string partName = SanitizeFileName(part);

            current =
                current.Items.OfType<IFolder>().FirstOrDefault(f => string.Equals(f.Name, partName, StringComparison.OrdinalIgnoreCase))
                ?? current.CreateFolder(partName);
        }

        return current;
    }

    private static string UniqueName(IProjectItemContainer folder, string name)
    {
        string candidate = name;

        int n = 2;

        // A name is taken if an item already has it either with or without an extension, ignoring
        // case.
        while (folder.Items.Any(i => string.Equals(Path.GetFileNameWithoutExtension(i.Name), candidate, StringComparison.OrdinalIgnoreCase) || string.Equals(i.Name, candidate, StringComparison.OrdinalIgnoreCase)))
        {
            candidate = $"{name} ({n++})";
        }

        return candidate;
    }

    private static string SanitizeFileName(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();

        // Every character not allowed in a file name becomes '_'; for example "Q1: bugs" gives
        // "Q1_ bugs".
        string cleaned = new([.. name.Trim().Select(c => invalid.Contains(c) ? '_' : c)]);

        // A name that is blank after cleaning falls back to "Jira".
        return cleaned.Trim().Length == 0 ? "Jira" : cleaned.Trim();
    }

    /// <summary>Trimmed, de-duplicated, non-blank values for a choice list.</summary>
    /// <param name="values">Raw values.</param>
    /// <returns>Distinct values in first-seen order.</returns>
    internal static IReadOnlyList<string> CleanChoices(IEnumerable<string?> values)
    {
        // Values are trimmed before de-duplication, and the first spelling seen wins, so " Bug"
        // and "bug" both give "Bug".
        return [.. values.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v!.Trim()).Distinct(StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>What to query and where to put the resulting document.</summary>
    public sealed record ImportOptions(string Jql, int MaxIssues, string DocumentName, string OutputFolder, string ProjectKey);

    /// <summary>What building a report did.</summary>
    public sealed record ImportResult(
        string DocumentName,
        string DocumentFileName,
        string DocumentRelativePath,
        bool CreatedDocument,
        int Added,
        int Updated,
        int NoLongerMatching,
        int LossyDescriptions,
        IReadOnlyList<string> Log);

    /// <summary>
    /// What <see cref="FetchAsync"/> brought back, handed to <see cref="ImportFetched"/> on the
    /// main thread.
    /// </summary>
    public sealed record Fetched(IReadOnlyList<JiraIssue> Issues, IReadOnlyList<JiraUser> Assignable);
}
