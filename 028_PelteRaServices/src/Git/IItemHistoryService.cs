using System;
using System.Collections.Generic;
using System.Text.Json;
using LibGit2Sharp;

namespace PelteRa.Services.Git;

/// <summary>
/// Reads history scoped to a single stable item (requirement) Id — spec_v1 §3.2.6.
/// v108: item history reads the Id-keyed <c>Items/{itemId}.qifi</c> cross-history file (the
/// across-document primitive — an item that moved docs keeps one continuous record), falling back
/// to the document file at the path each commit had so pre-v108 history still resolves.
/// </summary>
public interface IItemHistoryService
{
    /// <summary>An item's per-item history, newest first (across-document — keyed by Id).</summary>
    IReadOnlyList<ItemHistoryEntry> GetItemHistory(string repoRoot, string documentPath, Guid itemId, int maxCount = 50);

    /// <summary>What changed since the last full-approve (spec "only the changes") — newest first,
    /// stopping at that commit. Empty when the item has never been full-approved (first signing).</summary>
    ItemApprovedDelta GetChangesSinceApproved(string repoRoot, string documentPath, Guid itemId);
}
