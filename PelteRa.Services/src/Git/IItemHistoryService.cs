using System;
using System.Collections.Generic;
using System.Text.Json;
using LibGit2Sharp;

namespace PelteRa.Services.Git;

/// <summary>
/// Reads history scoped to a single stable item (requirement) Id.
/// Item history reads the Id-keyed <c>Items/{itemId}.strdoc</c> cross-history file (the
/// across-document primitive — an item that moved docs keeps one continuous record), falling back
/// to the document file at the path each commit had so older history still resolves.
/// </summary>
public interface IItemHistoryService
{
    /// <summary>An item's per-item history, newest first (across-document — keyed by Id).</summary>
    IReadOnlyList<ItemHistoryEntry> GetItemHistory(string repoRoot, string documentPath, Guid itemId, int maxCount = 50);

    /// <summary>What changed since the last full-approve — newest first,
    /// stopping at that commit. Empty when the item has never been full-approved (first signing).</summary>
    ItemApprovedDelta GetChangesSinceApproved(string repoRoot, string documentPath, Guid itemId);
}
