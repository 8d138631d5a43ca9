using System.ComponentModel;
using PelteRa.Assessment.Core.StructuredDocuments;

namespace PelteRa.ViewModels.Dialogs.Versioning;

/// <summary>
/// One disagreement, ready to be decided. The view only ever reads and answers this, so the data
/// and the question it asks stay checkable apart from any UI.
///
/// It is a record of a <b>decision</b>, not a selection: the first reply is enough, and
/// <see cref="IsDecided"/> stays <c>false</c> until a reply arrives.
///
/// A conflict where one author removed the item while the other edited it reads and is labelled
/// differently from a conflict about a single attribute.
/// </summary>
public sealed class StrDocConflictVM : INotifyPropertyChanged
{
    /// <summary>The value a conflict records for a side where the item is gone.</summary>
    private const string DeletedMarker = "(deleted)";

    private MergeResolution m_resolution;
    private bool m_decided;
    private string m_customValue;

    /// <summary>
    /// Raised when a reply arrives. Every answer property is raised together, so the rest of the
    /// window can enable or disable whole-step commands without re-reading the decisions.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    public string ItemId { get; }
    public string ItemType { get; }

    /// <summary>The attribute in dispute, or <c>"*"</c> when the dispute is about the whole item.</summary>
    public string AttributeName { get; }

    public string Base { get; }

    public string Mine { get; }

    public string Theirs { get; }

    /// <summary>
    /// What the item is called, so the question names the requirement rather than its internal
    /// id - the engineer is being asked to act on a requirement, not on a body of XML.
    /// </summary>
    public string ItemTitle { get; }

    /// <summary>
    /// Whether the two copies disagree about whether the item exists at all, rather than about
    /// an answer both copies hold. Those read differently and are decided differently.
    /// </summary>
    public bool IsItemDecision => AttributeName == "*";

    /// <summary>
    /// True only for a whole-item conflict whose other side recorded the deleted marker; an
    /// attribute conflict whose value happens to read "(deleted)" does not count.
    /// </summary>
    public bool TheyRemovedIt => IsItemDecision && Theirs == DeletedMarker;

    public bool YouRemovedIt => IsItemDecision && Mine == DeletedMarker;

    /// <summary>What the disagreement is, in the plainest words the data supports.</summary>
    public string Question { get; }

    /// <summary>The column's heading - the attribute name, or <c>"The whole item"</c>.</summary>
    public string FieldLabel =>
        IsItemDecision ? "The whole item" : AttributeName;

    /// <summary>
    /// Button wording follows who removed the item, so the same Mine answer reads as keeping the
    /// item or as leaving it out.
    /// </summary>
    public string MineLabel => TheyRemovedIt ? "Keep the item"
        : YouRemovedIt ? "Leave it out"
        : "Keep mine";

    public string TheirsLabel => TheyRemovedIt ? "Remove the item"
        : YouRemovedIt ? "Bring it back"
        : "Take theirs";

    /// <summary>Whether a value can be typed in place of either copy.</summary>
    public bool CanEdit => !IsItemDecision;

    public bool ShowValues => !IsItemDecision;

    public string MineDisplay => Display(Mine);

    public string TheirsDisplay => Display(Theirs);

    /// <summary>
    /// The decision itself. Setting it marks the row decided and reports every answer property,
    /// <see cref="IsDecided"/> included.
    /// </summary>
    public MergeResolution Resolution
    {
        get => m_resolution;
        set
        {
            m_resolution = value;
            // Any assignment counts as a reply, including setting the default value, so IsDecided
            // turns true even when the value does not change.
            m_decided = true;
            RaiseAnswer();
        }
    }

    /// <summary>Whether this row has been answered.</summary>
    public bool IsDecided => m_decided;

    /// <summary>
    /// The value typed in when a resolution is <see cref="MergeResolution.Custom"/>. Starts as
    /// one of the two copies, so typing has something to edit rather than a blank to fill.
    /// </summary>
    public string CustomValue
    {
        get => m_customValue;
        set
        {
            if (string.Equals(m_customValue, value, System.StringComparison.Ordinal))
                return;
            // A null value is stored as empty, so Choice never carries a null custom value.
            m_customValue = value ?? string.Empty;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CustomValue)));
        }
    }

    /// <summary>
    /// What this decision writes into the result - built here, so the reading of a
    /// <see cref="MergeChoice"/> lives where the models are rather than in the view.
    /// </summary>
    public MergeChoice Choice =>
        m_resolution == MergeResolution.Custom
            ? MergeChoice.Custom(m_customValue)
            : new MergeChoice(m_resolution, null);

    public bool IsMine
    {
        get => m_decided && m_resolution == MergeResolution.Mine;
        set => Answer(value, MergeResolution.Mine);
    }

    public bool IsTheirs
    {
        get => m_decided && m_resolution == MergeResolution.Theirs;
        set => Answer(value, MergeResolution.Theirs);
    }

    public bool IsBase
    {
        get => m_decided && m_resolution == MergeResolution.Base;
        set => Answer(value, MergeResolution.Base);
    }

    public bool IsCustom
    {
        get => m_decided && m_resolution == MergeResolution.Custom;
        set => Answer(value, MergeResolution.Custom);
    }

    /// <summary>
    /// Decides a conflict without a title for the item or a name for the other author.
    /// </summary>
    public StrDocConflictVM(StrDocConflict c)
        : this(c, string.Empty, "someone else") { }

    public StrDocConflictVM(StrDocConflict c, string itemTitle, string otherAuthorLabel)
    {
        ItemId = c.ItemId;
        ItemType = c.ItemType;
        AttributeName = c.AttributeName;
        Base = c.Base;
        Mine = c.Mine;
        Theirs = c.Theirs;
        // A blank title falls back to the item type, and an empty type to "Item", so the question
        // always names something.
        ItemTitle = string.IsNullOrWhiteSpace(itemTitle)
            ? (c.ItemType.Length > 0 ? c.ItemType : "Item")
            : itemTitle;
        // Mine is preferred, then Theirs; when both are null the edit box starts empty rather than
        // null.
        m_customValue = c.Mine ?? c.Theirs ?? string.Empty;

        // The item-level branch assumes that when Theirs is not the deleted marker it was Mine
        // that removed the item; any other whole-item conflict is worded as a removal by you.
        Question =
            AttributeName != "*"
                ? $"You and {otherAuthorLabel} changed “{AttributeName}”."
            : c.Theirs == DeletedMarker
                ? "You changed this item; " + otherAuthorLabel + " removed it."
            : "You removed this item; " + otherAuthorLabel + " changed it.";
    }

    private void Answer(bool value, MergeResolution resolution)
    {
        // The checkboxes only ever ask to tick one, so an untick changes nothing - there is no
        // unanswered state to fall back to.
        if (!value)
        {
            // The notification is still raised so a checkbox the user just cleared reads its state
            // back and shows ticked again.
            RaiseAnswer();
            return;
        }
        m_resolution = resolution;
        m_decided = true;
        RaiseAnswer();
    }

    private void RaiseAnswer()
    {
        foreach (string name in new[]
        {
            nameof(Resolution), nameof(IsMine), nameof(IsTheirs), nameof(IsBase), nameof(IsCustom),
            nameof(IsDecided),
        })
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Null and empty both show as "(empty)", so a missing value and a blank value look the same.
    /// </summary>
    private static string Display(string value) =>
        string.IsNullOrEmpty(value) ? "(empty)" : value;
}
