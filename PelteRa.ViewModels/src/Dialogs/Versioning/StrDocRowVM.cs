using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using PelteRa.Assessment.Core.StructuredDocuments;
using Utilities.DotNet.WPF.Commands;

namespace PelteRa.ViewModels.Dialogs.Versioning;

/// <summary>
/// One requirement across the two documents. Either side can be absent.
///
/// <see cref="LeftEntries"/> and <see cref="RightEntries"/> are built from the same change set,
/// so the two columns mark the same attributes as changed.
/// </summary>
public sealed class StrDocRowVM : INotifyPropertyChanged
{
    private static readonly string[] TitleAttrs = { "Title", "Name", "ReqID", "ReqId", "Heading", "Summary" };

    private bool m_isCurrent;

    public event PropertyChangedEventHandler PropertyChanged;

    public RowKind Kind { get; }

    /// <summary>
    /// The requirement's own key - what the two panes and "copy" need to name the same item in
    /// both documents.
    /// </summary>
    public string ItemId { get; }
    public string ItemType { get; }

    /// <summary>
    /// Whether this is the requirement an action will apply to when nothing more specific is
    /// clicked.
    /// </summary>
    public bool IsCurrent
    {
        get => m_isCurrent;
        set
        {
            if (m_isCurrent == value)
                return;
            m_isCurrent = value;
            RaiseChanged(nameof(IsCurrent));
        }
    }

    /// <summary>
    /// Whether either side has the requirement at all. The two panes no longer hold the same
    /// rows - each only shows its requirements - but this still says whether the partner exists.
    /// </summary>
    public bool HasLeft { get; }
    public bool HasRight { get; }

    /// <summary>
    /// What the requirement is called on each side, or empty where that side does not have it.
    /// </summary>
    public string LeftTitle { get; }
    public string RightTitle { get; }

    public IReadOnlyList<StrDocEntryVM> LeftEntries { get; }
    public IReadOnlyList<StrDocEntryVM> RightEntries { get; }

    public bool CanCopyToRight => HasLeft;
    public bool CanCopyToLeft => HasRight;
    /// <summary>
    /// Removing is offered only when the other side lacks the requirement; when both have it the
    /// action is a copy instead.
    /// </summary>
    public bool CanRemoveLeft => HasLeft && !HasRight;
    public bool CanRemoveRight => HasRight && !HasLeft;

    public ICommand CopyToRightCommand { get; }
    public ICommand CopyToLeftCommand { get; }
    public ICommand RemoveLeftCommand { get; }
    public ICommand RemoveRightCommand { get; }

    public StrDocRowVM(StrDocSideBySideVM parent, AlignedRow row)
    {
        Kind = row.Kind;
        ItemId = row.ItemId;
        ItemType = row.ItemType;
        HasLeft = row.Left != null;
        HasRight = row.Right != null;
        LeftTitle = TitleOf(row.Left, row.ItemType);
        RightTitle = TitleOf(row.Right, row.ItemType);

        // Throws if two changes share an attribute name; names are compared ordinally, so "Title"
        // and "title" are different attributes.
        var changed = row.AttributeChanges.ToDictionary(c => c.Name, StringComparer.Ordinal);
        LeftEntries = BuildEntries(row.Left, changed, isLeft: true);
        RightEntries = BuildEntries(row.Right, changed, isLeft: false);

        CopyToRightCommand = new DelegateCommand(() => parent.CopyToRight(this), () => CanCopyToRight);
        CopyToLeftCommand = new DelegateCommand(() => parent.CopyToLeft(this), () => CanCopyToLeft);
        RemoveLeftCommand = new DelegateCommand(() => parent.RemoveFromLeft(this), () => CanRemoveLeft);
        RemoveRightCommand = new DelegateCommand(() => parent.RemoveFromRight(this), () => CanRemoveRight);
    }

    /// <summary>
    /// Every attribute on the requirement, changed or not - the view needs the unchanged ones to
    /// render as plain text and the changed ones as coloured runs.
    /// </summary>
    private static IReadOnlyList<StrDocEntryVM> BuildEntries(
        StrDocItem item,
        IReadOnlyDictionary<string, StrDocAttributeChange> changed,
        bool isLeft)
    {
        if (item == null)
            return Array.Empty<StrDocEntryVM>();

        var list = new List<StrDocEntryVM>();
        foreach (StrDocAttribute a in item.Attributes)
        {
            // Markup the document carries but that has no value either side is not content the
            // requirement says anything about, so it is left out - showing it would make two
            // documents that are really the same read as differing.
            if (string.IsNullOrEmpty(a.Value) && !changed.ContainsKey(a.Name))
                continue;

            if (changed.TryGetValue(a.Name, out StrDocAttributeChange ch))
            {
                // Word-level rather than character-level: a real SRS paragraph changing one word
                // is already a long run of near-identical characters, and per-character marks
                // over that produce a page nobody can actually read.
                var segments = TextDiff.Words(ch.Before, ch.After)
                    .Where(s => isLeft ? s.Op != DiffOp.Insert : s.Op != DiffOp.Delete)
                    .ToList();
                list.Add(new StrDocEntryVM(a.Name, changed: true, segments));
            }
            else
            {
                list.Add(new StrDocEntryVM(a.Name, changed: false,
                    new[] { new DiffSegment(DiffOp.Equal, a.Value) }));
            }
        }
        return list;
    }

    /// <summary>
    /// What to call a requirement in its badge - its first readable title-like attribute,
    /// falling back to the kind of item.
    /// </summary>
    internal static string TitleOf(StrDocItem item, string fallbackType)
    {
        // An absent side gets an empty title, not the fallback, so an empty title means the side
        // has no such requirement.
        if (item == null)
            return string.Empty;
        // The TitleAttrs order sets the priority: a Title wins over a Name, and both win over an
        // id.
        foreach (string name in TitleAttrs)
        {
            string value = item.Value(name);
            if (string.IsNullOrWhiteSpace(value))
                continue;
            // A long title is cut at 90 characters - this is a derived label, not the data
            // itself, so shortening it loses nothing real.
            return value.Length <= 90 ? value : value.Substring(0, 90) + "…";
        }
        return string.IsNullOrEmpty(fallbackType) ? "Item" : fallbackType;
    }

    private void RaiseChanged(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// One attribute within a requirement. Left unchanged it is a single run of text; changed, it is
/// the difference as seen from its side - a removal on the left, an insertion on the right.
/// </summary>
public sealed class StrDocEntryVM
{
    public string Name { get; }
    public bool Changed { get; }
    public IReadOnlyList<DiffSegment> Segments { get; }

    public StrDocEntryVM(string name, bool changed, IReadOnlyList<DiffSegment> segments)
    {
        Name = name;
        Changed = changed;
        Segments = segments;
    }
}
