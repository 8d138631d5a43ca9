using System;
using System.Linq;
using System.ComponentModel;
using System.Collections.Generic;
using Utilities.DotNet.WPF.Commands;
using PelteRa.Services.Git;
using PelteRa.Assessment.Core.Versioning;
using AuditNarrator = PelteRa.ViewModels.Services.Versioning.AuditNarrator;

namespace PelteRa.ViewModels.ToolPanes.ActivityLog;

/// <summary>
/// View model for a single activity log entry. Converts from <see cref="GitAuditEntry"/> and exposes
/// the columns defined in REQ-USF-NFR-048_REQ-SYS-DEF-011 (Date, User, Action, Object, Description,
/// CommitId, Evidence, Directory).
/// </summary>
public class ActivityLogEntryVM : INotifyPropertyChanged
{
    /// <summary>When the change was committed.</summary>
    public DateTimeOffset Date { get; }

    /// <summary>The person who made the change.</summary>
    public string User { get; }

    /// <summary>The kind of change (create document, update document, baseline, etc.).</summary>
    public string Action { get; }

    /// <summary>The thing that changed - usually a document path.</summary>
    public string Object { get; }

    /// <summary>A sentence describing the change - the commit message PelteRa wrote when it saved this version.</summary>
    public string Description { get; }

    /// <summary>The version ID, shortened. Hover for the full one.</summary>
    public string CommitId { get; }

    /// <summary>Extra proof that is not the version ID: the baseline the save belongs to and any requirement IDs found in the message.</summary>
    public string Evidence { get; }

    public string Directory { get; }

    /// <summary>The full version ID, kept so it can be shown on hover.</summary>
    public string FullCommitSha { get; }

    public ActivityLogEntryVM(GitAuditEntry entry)
    {
        Date = entry.Timestamp;
        User = entry.Author;
        Action = entry.Action.ToString();
        Object = entry.FilePath;
        Description = entry.Description;
        CommitId = entry.ShortSha;
        Directory = entry.Directory;
        FullCommitSha = entry.CommitSha;

        // Evidence joins the baseline part and the reference part with " | ", for example
        // "Baselines: B1, B2 | Refs: CR-12, #7"; it stays empty when neither part is present.
        var parts = new List<string>();
        if (entry.BaselineNames.Count > 0)
            parts.Add($"Baselines: {string.Join(", ", entry.BaselineNames)}");
        // References are taken from the full commit message, not the one-line Description, so IDs
        // in the body are found as well.
        var references = ExtractReferences(entry.FullMessage);
        if (references.Count > 0)
            parts.Add($"Refs: {string.Join(", ", references)}");
        Evidence = parts.Count > 0 ? string.Join(" | ", parts) : string.Empty;
    }

    /// <summary>
    /// Constructor for the tamper-evident project audit trail (<see cref="AuditEntry"/>). A project is audited by the
    /// audit trail and by Git separately: by default the trail is Git-backed and carries the version of every file at
    /// the time of each governance entry.
    /// </summary>
    public ActivityLogEntryVM(AuditEntry entry)
    {
        Date = entry.TimestampUtc;
        User = entry.Actor;
        Action = AuditNarrator.Label(entry.Action);
        Object = entry.Target;
        Description = AuditNarrator.Describe(entry);
        // Shortens the commit to 7 characters to match the Git-sourced rows; a null or empty
        // commit gives an empty string.
        CommitId = Short(entry.RefCommit, 7);
        FullCommitSha = entry.RefCommit ?? string.Empty;
        // Shows only the first 12 characters of the manifest hash as evidence; the column stays
        // empty when no hash was recorded.
        Evidence = string.IsNullOrEmpty(entry.RefManifestSha256) ? string.Empty : $"hash {Short(entry.RefManifestSha256, 12)}";
        // Trail entries carry no directory, so the column is left empty rather than null.
        Directory = string.Empty;
    }

    /// <summary>
    /// Returns the string unchanged when it is shorter than n, so short values never throw on the
    /// range slice.
    /// </summary>
    private static string Short(string? s, int n) => string.IsNullOrEmpty(s) ? string.Empty : s.Length < n ? s : s[..n];

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Extracts likely traceability references (requirement / process / CR IDs) from a commit message.
    /// </summary>
    private static IReadOnlyList<string> ExtractReferences(string? message)
    {
        if (string.IsNullOrWhiteSpace(message)) return [];
        // The split also breaks on commas, semicolons and parentheses, so "(CR-12," yields the
        // token "CR-12".
        var tokens = message.Split([' ', '\t', '\n', '\r', ',', ';', '(', ')'], StringSplitOptions.RemoveEmptyEntries);
        return tokens
            .Where(t =>
                (t.StartsWith('#') && t.Length > 1) ||
                t.StartsWith("CR-", StringComparison.OrdinalIgnoreCase) ||
                t.StartsWith("REF-", StringComparison.OrdinalIgnoreCase) ||
                t.StartsWith("JIRA-", StringComparison.OrdinalIgnoreCase))
            .Select(t => t.TrimEnd('.', ':', '!'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
