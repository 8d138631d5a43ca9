/*
 * Holds the display state of one file row in an attach-or-remove list, with one backing field per
 * settable property. Each setter compares the new value with the stored one and returns early when
 * they are equal, so PropertyChanged fires only on a real change. FileName and SizeText are
 * computed from RelativePath and SizeBytes, so those two setters also raise the computed names.
 */
using System;
using System.IO;
using System.ComponentModel;
using Utilities.DotNet.WPF.Commands;
using Utilities.DotNet.Collections.Observables;

namespace PelteRa.ViewModels.ToolPanes.Assessment;

/// <summary>
/// Display model for a file that can be attached to (or removed from) an Assessment's source manifest.
/// Implements <see cref="INotifyPropertyChanged"/> (via Fody) so bound views update live.
/// </summary>
public sealed class AttachableFileVM : INotifyPropertyChanged
{
    /// <summary>
    /// Strings start as empty rather than null, so FileName and the ordinal comparisons in the
    /// setters work before any value is assigned.
    /// </summary>
    private string fullPath = string.Empty;
    private string relativePath = string.Empty;
    private long sizeBytes;
    private bool isTextLike;
    private string role = string.Empty;
    private bool isSelected;
    private string kindGlyph = string.Empty;
    private int kindRank;
    private string groupName = string.Empty;
    private int groupRank;
    private bool isGeneratedReport;

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>Absolute path on disk.</summary>
    public string FullPath
    {
        get => fullPath;
        // Ordinal comparison treats a change in letter case alone as a new value and notifies.
        set { if (string.Equals(fullPath, value, StringComparison.Ordinal)) return; fullPath = value; OnPropertyChanged(nameof(FullPath)); }
    }

    /// <summary>Display/storage path - relative to the project container where possible, otherwise the full path.</summary>
    public string RelativePath
    {
        get => relativePath;
        // FileName has no setter of its own, so without this extra notification a bound file name
        // would keep showing the old name.
        set { if (string.Equals(relativePath, value, StringComparison.Ordinal)) return; relativePath = value; OnPropertyChanged(nameof(FileName)); OnPropertyChanged(nameof(RelativePath)); }
    }

    public long SizeBytes
    {
        get => sizeBytes;
        // SizeText reads this value: 1023 gives "1023 B", 19763 gives 19763 / 1024.0 = 19.29...,
        // shown as "19.3 KB", and 1048576 gives "1 MB" because the 0.# format drops a zero
        // decimal.
        set { if (sizeBytes == value) return; sizeBytes = value; OnPropertyChanged(nameof(SizeText)); OnPropertyChanged(nameof(SizeBytes)); }
    }

    public bool IsTextLike
    {
        get => isTextLike;
        set { if (isTextLike == value) return; isTextLike = value; OnPropertyChanged(nameof(IsTextLike)); }
    }
    public string Role
    {
        get => role;
        set { if (string.Equals(role, value, StringComparison.Ordinal)) return; role = value; OnPropertyChanged(nameof(Role)); }
    }

    public bool IsSelected
    {
        get => isSelected;
        set { if (isSelected == value) return; isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
    }

    /// <summary>Bare file name - e.g. "RT-CS.docx" - shown as the row's main text.</summary>
    public string FileName => Path.GetFileName(RelativePath);

    public string KindGlyph
    {
        get => kindGlyph;
        set { if (string.Equals(kindGlyph, value, StringComparison.Ordinal)) return; kindGlyph = value; OnPropertyChanged(nameof(KindGlyph)); }
    }

    public int KindRank
    {
        get => kindRank;
        set { if (kindRank == value) return; kindRank = value; OnPropertyChanged(nameof(KindRank)); }
    }
    public string GroupName
    {
        get => groupName;
        set { if (string.Equals(groupName, value, StringComparison.Ordinal)) return; groupName = value; OnPropertyChanged(nameof(GroupName)); }
    }

    public int GroupRank
    {
        get => groupRank;
        set { if (groupRank == value) return; groupRank = value; OnPropertyChanged(nameof(GroupRank)); }
    }

    public bool IsGeneratedReport
    {
        get => isGeneratedReport;
        set { if (isGeneratedReport == value) return; isGeneratedReport = value; OnPropertyChanged(nameof(IsGeneratedReport)); }
    }
    /// <summary>Human-readable byte size (e.g. "19.3 KB") for display.</summary>
    public string SizeText => SizeBytes >= 1024 ? SizeBytes >= 1024 * 1024 ? $"{SizeBytes / (1024.0 * 1024):0.#} MB" : $"{SizeBytes / 1024.0:0.#} KB" : $"{SizeBytes} B";

    /// <summary>
    /// The null-conditional call makes raising a no-op while no view has subscribed.
    /// </summary>
    private void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
