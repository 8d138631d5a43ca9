using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using PelteRa.Assessment.Core.StructuredDocuments;
using Utilities.DotNet.WPF.Commands;

namespace PelteRa.ViewModels.Dialogs.Versioning;

/// <summary>
/// A structured document against another, one requirement at a time. Both views are served from
/// the same aligned rows, so they are never out of step: selecting a requirement on one side
/// selects its partner on the other, and that is what makes this comparison rather than two
/// documents printed next to each other.
///
/// Copies and removals work on the two documents in memory; a file is only written when a save
/// is asked for.
/// </summary>
public sealed class StrDocSideBySideVM : INotifyPropertyChanged
{
    private string m_leftXml;
    private string m_rightXml;
    private StrDocRowVM m_currentRow;
    private bool m_onlyChanges;
    private string m_summary = string.Empty;
    private string m_status = string.Empty;

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>The name of the document this is showing, for the pane heading.</summary>
    public string LeftLabel { get; }
    public string RightLabel { get; }

    /// <summary>The file the document was opened from, or <c>null</c> when there is none.</summary>
    public string LeftPath { get; }
    public string RightPath { get; }

    /// <summary>What changed, said in words - <i>"4 changed · 1 only on the right · 0 only on the left"</i>.
    /// The dialog has no counters to read, so without this a comparison shows two columns and
    /// makes the person work out for themselves whether they are looking at the whole difference.</summary>
    public string Summary
    {
        get => m_summary;
        private set
        {
            if (string.Equals(m_summary, value, System.StringComparison.Ordinal))
                return;
            m_summary = value;
            RaiseChanged(nameof(Summary));
        }
    }

    /// <summary>The outcome of the last action - a copy, a removal, a save. Kept separate from
    /// <see cref="Summary"/> so an action's confirmation cannot be read as a statement about all
    /// the changes between the two bodies.</summary>
    public string Status
    {
        get => m_status;
        private set
        {
            if (string.Equals(m_status, value, System.StringComparison.Ordinal))
                return;
            m_status = value;
            RaiseChanged(nameof(Status));
        }
    }

    /// <summary>Saving means replacing the file the document was opened from, so it is only
    /// offered when there is such a file.</summary>
    public bool CanSaveLeft => LeftPath != null;
    public bool CanSaveRight => RightPath != null;

    public ICommand SaveLeftCommand { get; }
    public ICommand SaveRightCommand { get; }

    public ICommand ShowOnlyChangesCommand { get; }
    public ICommand CopyCurrentToRightCommand { get; }
    public ICommand CopyCurrentToLeftCommand { get; }

    /// <summary>
    /// The requirement that has the cursor - the one being copied when a copy is pressed without
    /// a box being clicked first. Kept apart from <see cref="LeftRows"/>/<see cref="RightRows"/>
    /// because selection has to survive a rebuild.
    /// </summary>
    public StrDocRowVM CurrentRow
    {
        get => m_currentRow;
        set
        {
            if (ReferenceEquals(m_currentRow, value))
                return;
            if (m_currentRow != null)
                m_currentRow.IsCurrent = false;
            m_currentRow = value;
            RaiseChanged(nameof(CurrentRow));
            if (m_currentRow != null)
                m_currentRow.IsCurrent = true;
            Raise(nameof(CurrentRow));
        }
    }

    /// <summary>
    /// Whether rows that agree are left out. The point of the view is the distance between the
    /// two documents, so the rest is only shown for context when asked for.
    /// </summary>
    public bool OnlyChanges
    {
        get => m_onlyChanges;
        set
        {
            if (m_onlyChanges == value)
                return;
            m_onlyChanges = value;
            RaiseChanged(nameof(OnlyChanges));
            Raise(nameof(OnlyChanges));
            Rebuild();
        }
    }

    /// <summary>Both documents' requirements, aligned the way <see cref="StrDocAlignment"/>
    /// paired them. This is the collection that decides which rows exist, so the two panes can
    /// never show different requirements.</summary>
    public ObservableCollection<StrDocRowVM> Rows { get; } = new();

    /// <summary>
    /// One <c>ItemsControl</c> per pane, holding only that side's rows - so a row with nothing on
    /// a side is simply not in that pane, instead of a blank filling the same gap. The row still
    /// says where its partner is (<see cref="StrDocRowVM.LeftTitle"/> /
    /// <see cref="StrDocRowVM.RightTitle"/>). The two lists are built from <see cref="Rows"/> in
    /// the same pass, so they cannot disagree about ordering or about what exists.
    /// </summary>
    public ObservableCollection<StrDocRowVM> LeftRows { get; } = new();
    public ObservableCollection<StrDocRowVM> RightRows { get; } = new();

    public StrDocSideBySideVM(
        string leftXml, string leftLabel, string leftPath,
        string rightXml, string rightLabel, string rightPath)
    {
        m_leftXml = leftXml;
        LeftLabel = leftLabel;
        LeftPath = leftPath;
        m_rightXml = rightXml;
        RightLabel = rightLabel;
        RightPath = rightPath;

        SaveLeftCommand = new DelegateCommand(() => Save(LeftPath, m_leftXml, LeftLabel), () => CanSaveLeft);
        SaveRightCommand = new DelegateCommand(() => Save(RightPath, m_rightXml, RightLabel), () => CanSaveRight);

        ShowOnlyChangesCommand = new DelegateCommand(() => OnlyChanges = !OnlyChanges);

        CopyCurrentToRightCommand = new DelegateCommand(
            () =>
            {
                // The current row is read once, so the check and the copy act on the same row.
                var row = m_currentRow;
                if (row != null && row.CanCopyToRight)
                    CopyToRight(row);
            });
        CopyCurrentToLeftCommand = new DelegateCommand(
            () =>
            {
                var row = m_currentRow;
                if (row != null && row.CanCopyToLeft)
                    CopyToLeft(row);
            });

        Rebuild();

        // Open on the first row that differs - leaving the selection empty reads as an error
        // state. Falling back to row 0 only happens when there is nothing changed to open on.
        CurrentRow =
            Rows.FirstOrDefault(r => r.Kind != RowKind.Unchanged)
            ?? Rows.FirstOrDefault();
    }

    /// <summary>
    /// The documents as they currently stand, after any copy or removal. Starts as the xml it
    /// was given and diverges only when the comparison is used.
    /// </summary>
    public string CurrentLeftXml => m_leftXml;
    public string CurrentRightXml => m_rightXml;

    // ── copying and removing ─────────────────────────────────────────────────────
    //
    // Copying is what turns a comparison into a way of bringing one document in line with the
    // other, so it rebuilds the rows from the updated pair rather than editing a row in place:
    // after a copy the two requirements are by definition the same, and the alignment runs
    // from scratch so that row disappears from "only changes" instead of lingering as
    // outdated.

    /// <summary>Makes the right document's copy of this requirement the left's.</summary>
    internal void CopyToRight(StrDocRowVM row)
    {
        // ApplyItem works on the whole documents by item id; the row object only supplies the id,
        // so the row may be stale after the rebuild that follows.
        m_rightXml = StrDocPatch.ApplyItem(m_rightXml, m_leftXml, row.ItemId);
        // The status is set before Rebuild, so the title comes from the row as it was before the
        // copy.
        SetStatus("Copied “" + row.LeftTitle + "” → " + RightLabel);
        Rebuild();
    }

    /// <summary>Makes the left document's copy of this requirement the right's.</summary>
    internal void CopyToLeft(StrDocRowVM row)
    {
        m_leftXml = StrDocPatch.ApplyItem(m_leftXml, m_rightXml, row.ItemId);
        SetStatus("Copied “" + row.RightTitle + "” → " + LeftLabel);
        Rebuild();
    }

    internal void RemoveFromRight(StrDocRowVM row)
    {
        m_rightXml = StrDocPatch.RemoveItem(m_rightXml, row.ItemId);
        SetStatus("Removed “" + row.RightTitle + "” from " + RightLabel);
        Rebuild();
    }

    internal void RemoveFromLeft(StrDocRowVM row)
    {
        m_leftXml = StrDocPatch.RemoveItem(m_leftXml, row.ItemId);
        SetStatus("Removed “" + row.LeftTitle + "” from " + LeftLabel);
        Rebuild();
    }

    // ── building ─────────────────────────────────────────────────────────────────

    private void Rebuild()
    {
        IReadOnlyList<AlignedRow> aligned;
        try
        {
            aligned = StrDocAlignment.Align(m_leftXml, m_rightXml);
        }
        catch
        {
            // An empty pane is less misleading than a half-built one: an unclosed tag leaves the
            // rest of the document under the wrong item, and every requirement after it reads
            // as changed against a copy it never belonged to.
            Rows.Clear();
            // LeftRows and RightRows are not cleared here, so the panes may still hold rows from
            // the previous successful build while Rows is empty.
            Summary = "One of the documents could not be parsed as a structured document.";
            RaiseChanged(nameof(Summary));
            return;
        }

        // Keep the cursor on the requirement it was on, if that requirement is still shown -
        // the common case is copying, which rebuilds the rows while the cursor stays put.
        string currentId = m_currentRow?.ItemId;

        Rows.Clear();
        LeftRows.Clear();
        RightRows.Clear();
        // Cleared through CurrentRow, so the old row loses its IsCurrent flag and bound views are
        // told even when the requirement is not found again.
        CurrentRow = null;
        foreach (AlignedRow row in aligned)
        {
            if (OnlyChanges && row.Kind == RowKind.Unchanged)
                continue;
            var rowVm = new StrDocRowVM(this, row);
            Rows.Add(rowVm);
            if (rowVm.HasLeft)
                LeftRows.Add(rowVm);
            if (rowVm.HasRight)
                RightRows.Add(rowVm);
        }

        // When the requirement is no longer shown, for example hidden by "only changes", the
        // cursor ends up null rather than moving to a neighbour.
        if (currentId != null)
            CurrentRow = Rows.FirstOrDefault(r => r.ItemId == currentId);

        // Counted over every aligned row, so the summary holds whether or not unchanged rows
        // are shown.
        int changed = aligned.Count(r => r.Kind == RowKind.Changed);
        int onlyRight = aligned.Count(r => r.Kind == RowKind.Added);
        int onlyLeft = aligned.Count(r => r.Kind == RowKind.Removed);
        // With 3 changed, 1 only right and 0 only left this reads "3 changed · 1 only on the right
        // · 0 only on the left"; only all three being zero gives "No differences".
        Summary = changed + onlyRight + onlyLeft == 0
            ? "No differences"
            : $"{changed} changed · {onlyRight} only on the right · {onlyLeft} only on the left";
        RaiseChanged(nameof(Summary));
    }

    // ── saving ───────────────────────────────────────────────────────────────────

    private void Save(string path, string xml, string label)
    {
        if (path == null)
            return;
        try
        {
            // Writes the text as it stands in memory, replacing the file whole; a failure is
            // reported in Status rather than thrown.
            System.IO.File.WriteAllText(path, xml);
            SetStatus("Saved " + label + ".");
        }
        catch (System.Exception ex)
        {
            SetStatus("Could not save " + label + ": " + ex.Message);
        }
    }

    private void SetStatus(string text)
    {
        Status = text;
        // Status only raises when the text changes, so repeating the same message is raised again
        // here.
        RaiseChanged(nameof(Status));
    }

    private void Raise(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private void RaiseChanged(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
