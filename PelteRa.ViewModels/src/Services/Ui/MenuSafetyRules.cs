using System;
using System.Linq;

namespace PelteRa.ViewModels.Services.Ui;

/// <summary>
/// Which menu entries the AI assistant may operate, by path. Kept in the ViewModels layer so the rule
/// is one place, testable without a window, and not a string the XAML is free to get out of step with.
/// </summary>
/// <remarks>
/// The assistant must never delete, overwrite, rename, move or publish without explicit human
/// acknowledgment. For the menu surface: exit, close, delete, undo, save and the source-control verbs
/// change or discard data, and the settings/assistant/assessment entries are AI surfaces.
/// </remarks>
public static class MenuSafetyRules
{
    // Matched on the '>'-joined path. Anything whose clicked effect is destructive or leaves the
    // application is listed, rather than trying to prove the word "Open" never destroys anything.
    private static readonly string[] DESTRUCTIVE =
    [
        "exit", "close project", "delete", "remove", "undo", "redo", "cut", "paste",
        "save", "send for review", "approve", "reopen", "get updates", "share", "create baseline",
        "checkpoint", "restore",
    ];

    /// <summary>
    /// Checked before DESTRUCTIVE so an AI entry that is also destructive reports the AI reason.
    /// </summary>
    private static readonly string[] AI_SURFACES =
    [
        "ai settings", "tools > settings", "ai assistant", "perform safety assessment",
    ];

    /// <summary>
    /// Null when the entry may be operated, otherwise the reason it may not. The reason goes back to the
    /// model, so it says why, not just that it was refused.
    /// </summary>
    public static string BlockReason(string path)
    {
        // Matching is by substring of the lower-cased path, so "save" also blocks "Save As" and
        // any path containing the word anywhere.
        var lower = path.ToLowerInvariant();

        if (AI_SURFACES.Any(lower.Contains))
            return "AI-related surfaces cannot be operated by the assistant";

        // A null path throws here at ToLowerInvariant rather than being treated as allowed.
        if (DESTRUCTIVE.Any(lower.Contains))
            return "this entry changes or discards data, so the user must click it themselves";

        return null;
    }
}
