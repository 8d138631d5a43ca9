using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using PelteRa.Interop.Jira;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.Models.Common.Attributes.Values;
using PelteRa.Models.Common.RichText;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Components.StructuredDocuments.Items;
using PelteRa.Models.Projects;
using PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor;
using PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.AttributeValues;

namespace PelteRa.ViewModels.Services.Jira;

public static class JiraSyncOperations
{
    public const string KEY_COLUMN = "Jira.Key";
    public const string STATUS_COLUMN = "Jira Status";
    public const string ASSIGNEE_COLUMN = "Jira Assignee";

    /// <summary>First dropdown entry of the assignee column. It stands for the Jira "no assignee" (unassigned) state.</summary>
    public const string NO_ONE_CHOICE = "No one";

    /// <summary>Turns a pasted URL, a portal link, or a bare key into an issue key; a bare number needs the project key to anchor it.</summary>
    public static string? TryParseIssueKey(string input, string? projectKey = null)
    {
        if (string.IsNullOrWhiteSpace(input))
            return null;
        var text = input.Trim();
        // A key inside a /browse/ or /issues/ path wins over everything else, so full URLs and
        // portal links resolve before bare text is tested.
        var fromUrl = Regex.Match(text, @"/(?:browse|issues)/([A-Za-z][A-Za-z0-9_]*-[0-9]+)", RegexOptions.IgnoreCase);
        if (fromUrl.Success)
            return fromUrl.Groups[1].Value.ToUpperInvariant();
        if (Regex.Match(text, @"^[A-Za-z][A-Za-z0-9_]*-[0-9]+$").Success)
            return text.ToUpperInvariant();
        // A bare number becomes a key only when a project key is given. Example: "123" with
        // project "abc" gives "ABC-123".
        if (Regex.IsMatch(text, @"^[0-9]+$") && !string.IsNullOrWhiteSpace(projectKey))
            return projectKey.Trim().ToUpperInvariant() + "-" + text;
        return null;
    }

    /// <summary>Marks an item linked; the fields fill in on the next Jira refresh merge when an issue exists behind the key. The "Jira" columns are created on demand.</summary>
    public static void LinkItem(IStructuredDocument document, IStructuredDocumentItem item, string issueKey)
    {
        // Columns are created before the write, because SetText does nothing when the column is
        // missing.
        EnsureColumns(document, item.Type);
        SetText(item, KEY_COLUMN, issueKey.Trim().ToUpperInvariant());
    }

    /// <summary>Copies Jira status and assignee into the row's columns; an issue without assignee gets the "No one" choice.</summary>
    public static void ApplyIssue(IStructuredDocument document, IStructuredDocumentItem item, JiraIssue issue)
    {
        EnsureColumns(document, item.Type);
        SetChoiceOrText(item, STATUS_COLUMN, issue.Status);
        SetChoiceOrText(item, ASSIGNEE_COLUMN, issue.Assignee ?? NO_ONE_CHOICE);
    }

    /// <summary>Refresh merge step: adds the "No one" entry and missing assignable users to the assignee dropdown (AccountId stored as the choice description), and fills a missing AccountId on a choice whose name matches. True when the datatype changed and therefore needs a save.</summary>
    public static bool SeedAssigneeChoices(IStructuredDocument document, IStructuredDocumentItemType type, IReadOnlyList<JiraUser> users)
    {
        EnsureColumns(document, type);
        if (type.GetAttributeDefinition(ASSIGNEE_COLUMN) is not ISelectionAttributeDefinition definition)
            return false;
        var config = definition.DatatypeConfig;
        var changed = false;
        // "No one" is added with a null description. TryResolveAssigneeAccount handles it by name,
        // not by description.
        if (!config.AvailableChoices.Any(c => c.Name == NO_ONE_CHOICE))
        {
            config.AddChoice(config.CreateChoice(NO_ONE_CHOICE, null));
            changed = true;
        }
        foreach (var user in users)
        {
            // Users without a display name are skipped, because the choice name is the dropdown's
            // only visible key.
            if (string.IsNullOrWhiteSpace(user.DisplayName))
                continue;
            // Names match without regard to case, so a choice that SetChoiceOrText created earlier
            // is reused and gets its AccountId here.
            var existing = config.AvailableChoices.FirstOrDefault(c => string.Equals(c.Name, user.DisplayName, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                config.AddChoice(config.CreateChoice(user.DisplayName, user.AccountId));
                changed = true;
            }
            else if (string.IsNullOrEmpty(existing.Description) && user.AccountId.Length > 0)
            {
                existing.Description = user.AccountId;
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>Resolves the stored AccountId behind the row's assignee choice ("No one" resolves to the unassigned state); false when the choice no longer carries one.</summary>
    public static bool TryResolveAssigneeAccount(IStructuredDocumentItem item, string? choiceName, out string? accountId)
    {
        accountId = null;
        // "No one" returns true with a null account, which stands for unassigned. Any other choice
        // without a stored AccountId returns false.
        if (choiceName == NO_ONE_CHOICE)
            return true;
        // The assignee definition comes from the row's own attribute value, so a row without that
        // column resolves to false, except for "No one".
        var columnDefinition = item.AttributeValues.FirstOrDefault(a => a.Name == ASSIGNEE_COLUMN) is ISelectionAttributeValue value ? value.Definition : null;
        var description = columnDefinition?.DatatypeConfig.AvailableChoices.FirstOrDefault(c => c.Name == choiceName)?.Description;
        if (string.IsNullOrEmpty(description))
            return false;
        accountId = description;
        return true;
    }

    /// <summary>Whether a grid cell is inapplicable: a Jira column of a row with no Jira link. In any other column the flag does not apply.</summary>
    public static bool IsInapplicableCell(object? cellViewModel) =>
        cellViewModel is AttributeValueVM cell
        && (cell.Name == STATUS_COLUMN || cell.Name == ASSIGNEE_COLUMN || cell.Name == KEY_COLUMN)
        && cell.ParentEditionContext is StructuredDocumentItemVM row
        && LinkedKey(row.ModelDocumentItem) == null;

    /// <summary>Clears every linkage field of the item; the columns keep existing.</summary>
    public static void UnlinkItem(IStructuredDocumentItem item)
    {
        SetText(item, KEY_COLUMN, string.Empty);
        SetChoiceOrText(item, STATUS_COLUMN, string.Empty);
        SetChoiceOrText(item, ASSIGNEE_COLUMN, string.Empty);
    }

    /// <summary>First non-empty trimmed plain-text value of the requirement's own columns; "Jira" columns never count.</summary>
    public static string RowLabel(IStructuredDocumentItem item) =>
        item.AttributeValues
            .OfType<IPlainTextAttributeValue>()
            .Where(v => !v.Name.StartsWith("Jira", StringComparison.Ordinal))
            .Select(v => v.Value?.Trim() ?? string.Empty)
            .FirstOrDefault(t => t.Length > 0) ?? string.Empty;

    public static RichTextSection? DescriptionFor(IStructuredDocumentItem item) =>
        item.AttributeValues.OfType<IRichTextAttributeValue>().FirstOrDefault()?.Value;

    /// <summary>Push-new title source: row label plus the description's first line, cut at 250 characters.</summary>
    public static string SummaryFor(IStructuredDocumentItem item)
    {
        var label = RowLabel(item);
        // Only the first non-empty trimmed line of the description is used; a missing description
        // comes out as empty text.
        var firstLine = (AdfRichText.ToPlainText(DescriptionFor(item)).Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? string.Empty);
        var summary = label.Length > 0 && firstLine.Length > 0 ? label + " — " + firstLine : label.Length > 0 ? label : firstLine;
        if (string.IsNullOrWhiteSpace(summary))
            return "Untitled requirement";
        // Cutting at 249 characters leaves room for the ellipsis, so a long summary comes out at
        // exactly 250 characters. Example: a 300-character summary becomes 249 characters plus
        // "…".
        return summary.Length <= 250 ? summary : summary[..249] + "…";
    }

    /// <summary>Stable remote-link key per item across repeated pushes: the document and item ids.</summary>
    public static string RemoteLinkGlobalId(IStructuredDocument document, IStructuredDocumentItem item) =>
        $"peltera:{document.UniqueId:D}:{item.UniqueId:D}";

    /// <summary>Jira remote-link target: the web form of the PelteRa deep link carrying document, item, and project.</summary>
    public static string RemoteLinkUrl(IStructuredDocument document, IStructuredDocumentItem item, string? webLinkBase = null) =>
        Models.Common.Navigation.PelteRaDeepLink.ToWebLink(
            Models.Common.Navigation.PelteRaDeepLink.ForItem(document.UniqueId, item.UniqueId, ProjectNameOf(document)),
            webLinkBase);

    /// <summary>The project's directory name, solved from the file's relative path against its full path; the relative path's first segment is the fallback when that directory cannot be resolved.</summary>
    private static string? ProjectNameOf(IStructuredDocument document)
    {
        var relative = document.File.ProjectRelativePath?.Replace('\\', '/') ?? string.Empty;
        var separator = relative.IndexOf('/');
        // A separator at index 0 (a leading '/') gives no first segment, so the fallback becomes
        // null.
        var relativeFirst = separator > 0 ? relative[..separator] : null;
        var root = ProjectRootOf(document.File.FullPath, relative, separator);
        if (root == null)
            return relativeFirst;
        var name = System.IO.Path.GetFileName(root);
        return name.Length > 0 ? name : relativeFirst;
    }

    /// <summary>Project directory solved from a file's path and its relative path: the full path minus the file's relative part; null when they do not line up.</summary>
    private static string? ProjectRootOf(string fullPath, string relativePath, int separator)
    {
        if (string.IsNullOrEmpty(fullPath) || separator < 0)
            return null;
        // Drops the relative path's first segment, so the rest of the relative path must end the
        // full path. A relative path with no '/' leaves separator at -1 and returns null above.
        var tail = relativePath[(separator + 1)..].Replace('/', System.IO.Path.DirectorySeparatorChar);
        var full = fullPath.Replace('/', System.IO.Path.DirectorySeparatorChar);
        // The comparison ignores case so that mixed-case paths still line up.
        if (tail.Length == 0 || !full.EndsWith(tail, StringComparison.OrdinalIgnoreCase))
            return null;
        // Strips the matched tail and any trailing separator. Example: full
        // "C:\p\Proj\docs\a.sdoc" and relative "Proj/docs/a.sdoc" give tail "docs\a.sdoc" and root
        // "C:\p\Proj", whose file name is "Proj".
        return full[..^tail.Length].TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
    }

    /// <summary>Trimmed value of the row's Jira.Key plain-text attribute; null when the column, the attribute, or a value is missing.</summary>
    public static string? LinkedKey(IStructuredDocumentItem item)
    {
        var key = (item.AttributeValues.FirstOrDefault(a => a.Name == KEY_COLUMN) as IPlainTextAttributeValue)?.Value?.Trim();
        return string.IsNullOrEmpty(key) ? null : key;
    }
    /// <summary>Every linked top-level row of the structured documents in the project tree as a snapshot list (project tree order, then row order).</summary>
    public static List<(IStructuredDocument Doc, IStructuredDocumentItem Item, string Key)> CollectLinkedRows(IProject project)
    {
        var linked = new List<(IStructuredDocument Doc, IStructuredDocumentItem Item, string Key)>();
        void Collect(IProjectItemContainer container)
        {
            foreach (var item in container.Items)
            {
                // Only openable structured documents are read; their Items are the top-level rows.
                // Containers are recursed whether or not the item is also a file.
                if (item is IFile file && file.FileType == IFile.EFileType.StructuredDocument && file.IsDocumentOpenable && file.Document is IStructuredDocument document)
                {
                    foreach (var row in document.Items)
                    {
                        var key = LinkedKey(row);
                        if (key != null)
                            linked.Add((document, row, key));
                    }
                }
                if (item is IProjectItemContainer sub)
                    Collect(sub);
            }
        }
        Collect(project);
        return linked;
    }

    /// <summary>The network half of a refresh: assignable users for the assignee dropdown (failure is a soft note) and the linked keys resolved in chunks of up to 50; a key Jira no longer returns simply stays missing. Touches no document.</summary>
    public static async Task<RefreshFetch> FetchRefreshAsync(JiraClient client, IReadOnlyList<(IStructuredDocument Doc, IStructuredDocumentItem Item, string Key)> linked, string? projectKey)
    {
        var notes = new List<string>();
        IReadOnlyList<JiraUser> assignable = Array.Empty<JiraUser>();
        try
        {
            if (!string.IsNullOrWhiteSpace(projectKey))
                assignable = await client.GetAssignableUsersAsync(projectKey!, 200);
        }
        catch (Exception)
        {
            notes.Add("The project's assignable users could not be retrieved; the assignee dropdown keeps its current choices.");
        }
        var byKey = new Dictionary<string, JiraIssue>(StringComparer.OrdinalIgnoreCase);
        // Keys are de-duplicated ignoring case, so rows that share an issue cost one lookup.
        // Chunks hold at most 50 keys to keep each query bounded.
        foreach (var chunk in linked.Select(l => l.Key).Distinct(StringComparer.OrdinalIgnoreCase).Chunk(50))
        {
            // Each key is wrapped in double quotes for the JQL list, with backslashes escaped
            // before quotes. Reversing that order would double the backslashes that the quote
            // escaping adds.
            var quotedKeys = chunk.Select(k => "\"" + k.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
            // The result limit equals the chunk size, so one search can return every key in the
            // chunk. Exceptions from the search are not caught here; only the users lookup is a
            // soft failure.
            foreach (var issue in await client.SearchAsync("key in (" + string.Join(",", quotedKeys) + ")", chunk.Length))
                byKey[issue.Key] = issue;
        }
        return new RefreshFetch(byKey, assignable, notes);
    }

    /// <summary>Document-touching half of a refresh: seeds the dropdowns, merges the fetched issues into the snapshot rows, saves only documents that actually changed, and builds the log.</summary>
    public static RefreshResult ApplyRefresh(IReadOnlyList<(IStructuredDocument Doc, IStructuredDocumentItem Item, string Key)> linked, RefreshFetch fetched)
    {
        var log = new List<string>(fetched.Notes);
        if (linked.Count == 0)
        {
            log.Add("No items are linked to Jira yet — right-click a row → Jira → Link to issue.");
            return new RefreshResult(log, Array.Empty<string>());
        }

        var seededDocs = new HashSet<IStructuredDocument>();
        var seededTypes = new HashSet<(IStructuredDocument, IStructuredDocumentItemType)>();
        // Each (document, type) pair is seeded once per refresh. Add returns false for a pair
        // already seen, which also skips the SeedAssigneeChoices call.
        foreach (var (doc, row, _) in linked)
            if (seededTypes.Add((doc, row.Type)) && SeedAssigneeChoices(doc, row.Type, fetched.Assignable))
                seededDocs.Add(doc);

        var touched = new HashSet<IStructuredDocument>();
        var refreshedRows = 0;
        var missing = 0;
        foreach (var (doc, row, key) in linked)
        {
            // The lookup uses the trimmed key from the row, matched without regard to case.
            if (fetched.ByKey.TryGetValue(key, out var issue))
            {
                ApplyIssue(doc, row, issue);
                touched.Add(doc);
                refreshedRows++;
            }
            else
            {
                missing++;
                log.Add($"{key}: not found on the site (deleted, moved, or not visible to you).");
            }
        }
        // A document whose dropdown changed but whose rows all went missing is still saved, so the
        // seeded choices persist.
        touched.UnionWith(seededDocs);
        foreach (var doc in touched)
            doc.Save();

        // Inserted at index 0 so the summary line comes before any notes and per-key messages that
        // were added earlier.
        log.Insert(0, $"Refreshed {refreshedRows} linked item(s) across {touched.Count} document(s)" + (missing > 0 ? $"; {missing} key(s) could not be resolved." : "."));
        return new RefreshResult(log, touched.Select(d => d.File.ProjectRelativePath).ToList());
    }

    /// <summary>Re-reads linked items in two steps: the network fetch first (no document is touched inside the awaits), then the document merge.</summary>
    public static async Task<RefreshResult> RefreshAsync(IProject project, JiraClient client, string? projectKey)
    {
        var linked = CollectLinkedRows(project);
        // With no linked rows the network step is skipped, and ApplyRefresh only logs the hint
        // message.
        if (linked.Count == 0)
            return ApplyRefresh(linked, new RefreshFetch(new Dictionary<string, JiraIssue>(), Array.Empty<JiraUser>(), Array.Empty<string>()));
        // The snapshot is collected before the await; ApplyRefresh then merges into those same row
        // objects.
        var fetched = await FetchRefreshAsync(client, linked, projectKey);
        return ApplyRefresh(linked, fetched);
    }

    /// <summary>Adds the Jira columns a document lacks: a required plain-text key column of at most 64 characters, and optional selection columns for status and assignee.</summary>
    public static void EnsureColumns(IStructuredDocument document, IStructuredDocumentItemType type) =>
        StructuredDocumentSchemaBuilder.AddAttributes(
            document,
            type,
            new[]
            {
                new StructuredDocumentSchemaBuilder.AttributeSpec(KEY_COLUMN, Models.Common.Attributes.Datatypes.EAttributeDataType.PlainText, null, 64, true, null, false, false),
                new StructuredDocumentSchemaBuilder.AttributeSpec(STATUS_COLUMN, Models.Common.Attributes.Datatypes.EAttributeDataType.Selection, null, null, false, null, false, true),
                new StructuredDocumentSchemaBuilder.AttributeSpec(ASSIGNEE_COLUMN, Models.Common.Attributes.Datatypes.EAttributeDataType.Selection, null, null, false, null, false, true),
            });

    public static void SetText(IStructuredDocumentItem item, string column, string value)
    {
        // Silently does nothing when the column is missing or is not plain text.
        if (item.AttributeValues.FirstOrDefault(a => a.Name == column) is IPlainTextAttributeValue v)
            v.Value = value;
    }

    /// <summary>Status and assignee are selection columns; an unknown value is added as a new choice. A plain-text column takes the value as it is.</summary>
    public static void SetChoiceOrText(IStructuredDocumentItem item, string column, string value)
    {
        var attribute = item.AttributeValues.FirstOrDefault(a => a.Name == column);
        if (attribute is ISelectionAttributeValue selection)
        {
            var definition = selection.Definition;
            ISelectionChoice? choice = null;
            // An empty value sets the selection to no choice rather than adding an empty choice;
            // UnlinkItem relies on this.
            if (value.Length > 0)
            {
                // Choices match without regard to case, so "done" reuses an existing "Done" choice
                // instead of adding a duplicate.
                choice = definition.DatatypeConfig.AvailableChoices.FirstOrDefault(c => string.Equals(c.Name, value, StringComparison.OrdinalIgnoreCase));
                if (choice == null)
                {
                    choice = definition.DatatypeConfig.CreateChoice(value, null);
                    definition.DatatypeConfig.AddChoice(choice);
                }
            }
            selection.Value = definition.CreateValue(choice);
        }
        else if (attribute is IPlainTextAttributeValue text)
            text.Value = value;
    }

    /// <summary>Outcome of a refresh run: the human-readable log for the user and the project-relative paths of the documents a refresh changed on disk.</summary>
    public sealed record RefreshResult(IReadOnlyList<string> Log, IReadOnlyList<string> TouchedDocumentPaths);

    /// <summary>One linked top-level row as a snapshot: document, item, and its non-empty issue key.</summary>
    public sealed record LinkedRow(IStructuredDocument Doc, IStructuredDocumentItem Item, string Key);

    /// <summary>Jira answers of a refresh, pure data snapshot: resolved keys (unresolvable keys are simply absent), assignable users (empty on soft failure), and the accumulated notes such as a users lookup that failed.</summary>
    public sealed record RefreshFetch(IReadOnlyDictionary<string, JiraIssue> ByKey, IReadOnlyList<JiraUser> Assignable, IReadOnlyList<string> Notes);
}
