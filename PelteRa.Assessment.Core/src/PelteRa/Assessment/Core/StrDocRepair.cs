using System;
using System.Collections.Generic;
using System.Linq;

namespace PelteRa.Assessment.Core;

/// <summary>A diagnostic found by the scan. Code/Key are stable program keys, so callers can
/// branch without the message text.</summary>
public sealed record StrDocDiagnostic(
    string Code,
    string Key,
    ERepairSeverity Severity,
    string Message,
    int? Line,
    string? FixDescription,
    string? AlternateFixDescription = null)
{
    /// <summary>True when `strdoc autofix` can repair this class.</summary>
    public bool CanAutoFix => FixDescription is not null;
}

/// <summary>The scan's picture of one .strdoc: its diagnostics and the schema items it found.</summary>
public sealed class StrDocHealthReport
{
    /// <summary>
    /// Scan order is kept in this list, and diagnostics may repeat a code.
    /// </summary>
    public List<StrDocDiagnostic> Diagnostics { get; } = new();

    /// <summary>
    /// The setters are internal, so only the scanner in this assembly fills in the counts.
    /// </summary>
    public int ItemCount { get; internal set; }

    public int ItemTypeCount { get; internal set; }

    /// <summary>True when no diagnostic is an Error -- the document opens cleanly.</summary>
    public bool IsHealthy => Diagnostics.All(d => d.Severity != ERepairSeverity.Error);

    /// <summary>
    /// Fixable diagnostics are counted whatever their severity, so a healthy report can still have
    /// fixable warnings.
    /// </summary>
    public int FixableCount => Diagnostics.Count(d => d.CanAutoFix);
}

/// <summary>The diagnostic code to act on and whether to use its alternate fix instead of the
/// standard one.</summary>
public sealed record RepairChoice(string Code, string Key, bool UseAlternate = false);

/// <summary>What an autofix changed and the human-readable log of it.</summary>
public sealed class StrDocRepairResult
{
    /// <summary>
    /// Changed is false when the autofix applied nothing. Log may still hold entries in that case.
    /// </summary>
    public bool Changed { get; internal set; }

    public List<string> Log { get; } = new();
}
