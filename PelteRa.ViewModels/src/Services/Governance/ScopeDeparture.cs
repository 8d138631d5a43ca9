using PelteRa.Assessment.Core.Governance;
using PelteRa.Models.Projects;
using PelteRa.Services.Git;
using PelteRa.Services.Governance;
using PelteRa.Services.Identity;
using PelteRa.ViewModels.ToolPanes.Projects;
using System.IO;

namespace PelteRa.ViewModels.Services.Governance;

/// <summary>
/// Making sure a document that LEAVES a scope is done knowingly (THREAT_MODEL F-2, "how we know": a
/// person reviews the policy diff when scope coverage changes). Without this, reorganising a project
/// — dragging a safety document into an uncovered folder to tidy it — silently removes its controls.
///
/// The question is NEW coverage, not the path: a move inside one covered scope answers nothing, a
/// move into a new scope is the highest-stakes diff the layout produces, and a policy already
/// quarantined (invalid) has nothing to review. So the list is computed against the committed policy
/// <b>before</b> the move — the state the reviewer diffed is HEAD plus where the file was — and only
/// while it can be read; an unreadable or unplaceable project is never blocked on (permissive).
/// </summary>
public static class ScopeDeparture
{
    /// <summary>
    /// Audit action for a leave that was confirmed despite the listing. Pairs with the move it
    /// excuses, so the ledger answers "was this loosening an accident?" — recorded against the first
    /// document the move carries (the audit is one-file-per-event by shape).
    /// </summary>
    public const string ACTION_CONFIRMED = "policy.scope_departure_confirmed";

    /// <summary>How many affected documents the prompt lists before compressing the rest into a count — a compromised scope must not become a thousand-line answer box.</summary>
    public const int LISTED = 12;

    /// <summary>
    /// Asks before a tree item moves to <paramref name="newProjectRelativePath"/>. True when the move
    /// may proceed; anything that stops the look permits the move.
    /// </summary>
    public static bool ConfirmMove(ProjectItemVM item, string newProjectRelativePath)
    {
        try
        {
            // The repository is found from the item's location on disk, not from the global gate's
            // providers.
            string? repoRoot = new GitService().DiscoverRepositoryRoot(item.FullPath);
            if (repoRoot is null) return true; // not a keeping-records project: no policy to change
            return Confirm(repoRoot,
                          Remap(DocumentsUnder(item.ModelItem), item.ModelItem.ProjectRelativePath, newProjectRelativePath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Only IO, access and invalid-operation failures are swallowed; any other exception
            // still propagates.
            return true; // could not look — the move was the person's to make, never a reason to refuse
        }
    }

    /// <summary>Every DOCUMENT at or beneath an item, as project-relative paths. Files only: a folder's own coverage is answered through the documents inside it.</summary>
    public static IReadOnlyList<string> DocumentsUnder(IProjectItem item)
    {
        var documents = new List<string>();
        void Walk(IProjectItem i)
        {
            if (i is IFile file)
            {
                if (file.FileType == IFile.EFileType.StructuredDocument) documents.Add(file.ProjectRelativePath);
            }
            else if (i is IProjectItemContainer folder)
            {
                // Children are copied first so the walk does not run over a collection that
                // changes while it is walked.
                foreach (IProjectItem child in folder.Items.ToList()) Walk(child);
            }
        }
        Walk(item);
        return documents;
    }

    /// <summary>
    /// The (old, new) project-relative path of each document a pending rename/move carries, for
    /// <see cref="Confirm"/>.
    /// </summary>
    public static IReadOnlyList<(string OldPath, string NewPath)> Remap(IEnumerable<string> documents, string oldRoot, string newRoot)
    {
        string from = Normalize(oldRoot);
        string to = Normalize(newRoot);
        var moves = new List<(string OldPath, string NewPath)>();
        foreach (string raw in documents)
        {
            string path = Normalize(raw);
            // The moved item itself maps straight to the new root.
            if (path.Equals(from, StringComparison.OrdinalIgnoreCase)) moves.Add((path, to));
            else if (path.StartsWith(from + "/", StringComparison.OrdinalIgnoreCase)) moves.Add((path, to + path[from.Length..]));
        }
        return moves;
    }

    /// <summary>
    /// Ask before any pending renames leave their scope, and record that the leave was a choice.
    /// True when the moves may proceed (nothing leaves a covered scope, or the person confirmed);
    /// false when the person declines. Never blocks on an unreadable or inactive policy.
    /// User, policy and audit may be passed explicitly (tests); otherwise they are created or re-read.
    /// </summary>
    public static bool Confirm(
        string repoRoot,
        IReadOnlyList<(string OldPath, string NewPath)> moves,
        ICurrentUser? user = null,
        ProjectPolicyService? policy = null,
        ProjectAuditService? audit = null)
    {
        if (moves.Count == 0) return true;
        LoadedPolicy loaded = (policy ?? new ProjectPolicyService(null, null)).Load(repoRoot);
        // A missing or unreadable policy never blocks a move.
        if (loaded.Policy is null || !loaded.Readable) return true;

        var affected = new List<string>();
        foreach ((string old, string dest) in moves)
        {
            // The comparison is against the policy as loaded before the move, on both the old and
            // the new path.
            IReadOnlyList<CoverageChange> changes = EffectivePolicy.Compare(loaded.Policy, old, dest);
            if (changes.Count > 0)
                affected.Add($"{Path.GetFileName(old)}: {EffectivePolicy.Describe(changes)}");
        }
        if (affected.Count == 0) return true;

        string headline = moves.Count == 1
            ? $"Moving '{moves[0].OldPath}' to '{moves[0].NewPath}' changes who may act on it:"
            : $"This move changes who may act on {affected.Count} of the {moves.Count} documents it carries:";
        // Only the first 12 entries are shown; e.g. 15 affected give 12 lines plus "… and 3 more".
        string listed = string.Join("\n", affected.Take(LISTED)) + (affected.Count > LISTED ? $"\n… and {affected.Count - LISTED} more" : string.Empty);
        string question = $"{headline}\n\n{listed}\n\nThe policy itself does not change, and records made where the document was stay valid. Continue?";
        if (!Ask(question)) return false;

        string who = (user ?? CurrentUser.Load()).DisplayName;
        string what = moves.Count == 1 ? $"'{moves[0].OldPath}' to '{moves[0].NewPath}'" : $"{moves.Count} documents ('{moves[0].OldPath}' and others)";
        (audit ?? new ProjectAuditService()).Append(
            repoRoot, who, ACTION_CONFIRMED,
            target: moves[0].OldPath,
            summary: $"{who} moved {what} knowing it changes who may act on them: {string.Join("; ", affected)}");
        return true;
    }

    /// <summary>
    /// Backslashes become slashes and outer slashes are dropped, so "\docs\" and "docs" compare
    /// equal.
    /// </summary>
    private static string Normalize(string path) => path.Replace('\\', '/').Trim().Trim('/');

    /// <summary>The yes/no prompt, replaceable for the test host (which has no window to ask).</summary>
    public static Func<string, bool> Ask { get; set; } = question =>
        System.Windows.MessageBox.Show(question, "Leaving a policy scope", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question)
        == System.Windows.MessageBoxResult.Yes;
}
