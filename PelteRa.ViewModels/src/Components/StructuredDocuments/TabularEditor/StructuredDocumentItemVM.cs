/*
 * View model for one row of the tabular structured-document editor, wrapping a model document item
 * and mirroring it for the view. It keeps one AttributeValueVM per model attribute value and
 * groups the item's outgoing and incoming relations into link view models. The constructor builds
 * both and subscribes to the model's collections, and Dispose unsubscribes. Hierarchy cues (Level,
 * outline label, level styling, child rows) are read from the model, the parent container's item
 * list and the document configuration. Row commands either call the parent container or register
 * undoable actions. The Jira commands load the project binding and stored credential, talk to the
 * site through JiraClient, write through JiraSyncOperations, save the document and reload it in
 * the workspace.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using PelteRa.Interop.Jira;
using PelteRa.Models.Common.Attributes.Values;
using PelteRa.Models.Common.Documents;
using PelteRa.Models.Common.Identification;
using PelteRa.Models.Common.Relationships;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Components.StructuredDocuments.Items;
using PelteRa.Models.Issues;
using PelteRa.Models.Projects;
using PelteRa.Services.FeatureManagement;
using PelteRa.Services.Jira;
using PelteRa.ViewModels.Common.EditionContexts;
using PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.Actions;
using PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.AttributeValues;
using PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.Relations;
using PelteRa.ViewModels.Dialogs.Jira;
using PelteRa.ViewModels.Services.Jira;
using Utilities.DotNet;
using Utilities.DotNet.Collections.Observables;
using Utilities.DotNet.Services;
using Utilities.DotNet.WPF.Commands;

namespace PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor;

/// <summary>
/// Acts as a nested edition context under its container and as the edition-context container for
/// its attribute cells and link groups.
/// </summary>
public sealed class StructuredDocumentItemVM :
    NestedEditionContext, IEditionContextContainer, IContextLocaterVM
{
    /// <summary>
    /// The parent is the base ParentEditionContext seen through its container type, so it is null
    /// until a container has been assigned.
    /// </summary>
    public StructuredDocumentItemContainerVM Parent
    {
        get => (StructuredDocumentItemContainerVM)ParentEditionContext;
        internal set
        {
            // Assigning the same container again raises no notifications.
            if (Equals(Parent, value))
            {
                return;
            }
            ParentEditionContext = value;
            // Index and HasChildren are both computed from this row's position in the parent's
            // Items, so a new parent can change both.
            OnPropertyChanged(nameof(Index));
            OnPropertyChanged(nameof(HasChildren));
            OnPropertyChanged(nameof(Parent));
        }
    }

    /// <summary>
    /// Gives -1 with no parent, and also when the parent's Items does not contain this row, because
    /// IndexOf reports a miss that way.
    /// </summary>
    public int Index => Parent?.Items.IndexOf(this) ?? -1;

    // Row children are the rows that follow this row (consecutively) at a deeper
    // level, until the next row at this level (or shallower).
    public bool HasChildren
    {
        get
        {
            // A row without a container has no siblings and so cannot have children.
            if (Parent is not {} parent)
            {
                return false;
            }
            var index = Index;
            // The level list is rebuilt from the parent's Items on every read. SpanLength counts
            // this row plus the rows treated as its subtree, the same span RemoveItem deletes, so
            // a span above 1 means at least one child row.
            return index >= 0 &&
                ItemSubtree.SpanLength(parent.Items.Select(i => i.Level).ToList(), index) > 1;
        }
    }

    /// <summary>
    /// Flips IsCollapsed, whose setter then tells the container.
    /// </summary>
    public ICommand ToggleCollapsedCommand { get; }

    // The computed HasChildren has no change notification of its own; the container re-queries it.
    internal void RefreshHasChildren() => OnPropertyChanged(nameof(HasChildren));

    /// <summary>
    /// Every command below is created once in the constructor. The row-editing commands call Parent
    /// without a null check, so they assume the row already has a container.
    /// </summary>
    public ICommand NewItemAfterCommand { get; }

    public ICommand NewItemBeforeCommand { get; }

    public ICommand DuplicateItemCommand { get; }

    public ICommand DeleteItemCommand { get; }

    public ICommand RowHistoryCommand { get; }

    public ICommand IncreaseLevelCommand { get; }

    public ICommand LinkJiraCommand { get; }

    public ICommand CreateJiraIssueCommand { get; }

    public ICommand OpenJiraCommand { get; }

    public ICommand UnlinkJiraCommand { get; }

    public ICommand DecreaseLevelCommand { get; }

    /// <summary>
    /// A read-only view of the cell list, which the model change handlers keep in step with the
    /// model's attribute values.
    /// </summary>
    public IObservableReadOnlyList<AttributeValueVM> AttributeValues => m_attributeValues;

    /// <summary>
    /// A cut row stays read-only until SetCut(false), whatever the base context allows.
    /// </summary>
    public override bool IsEditingEnabled => base.IsEditingEnabled && !IsCut;

    /// <summary>
    /// Recomputed from the cells on each read; OnAttributeValuePropertyChangedEvent relays the
    /// cells' change notifications under this name.
    /// </summary>
    public override EIssueSeverity? HighestIssueSeverity =>
        EditionContextHelper.HighestIssueSeverity(m_attributeValues);

    // Screen readers otherwise land on the first editable attribute cell and
    // announce only "edit text" with no column or row context.
    public string AccessibleName => RowLabel();

    /// <summary>
    /// Only a path that ends at this row is handled. The return value is true whenever no exception
    /// is thrown.
    /// </summary>
    public bool BringIntoView(PathIdTraverser traverser)
    {
        // No current component means the path points at the row itself, not at a cell inside it.
        if (!traverser.CurrentComponent.HasValue)
        {
            // Make sure this item is selected and visible, i.e. bring it into view
            ParentEditionContext!.BringIntoView(this);
        }
        else
        {
            // A path reaching into a cell or link of this row is rejected rather than ignored.
            throw new NotSupportedException("Bringing a nested component into view is not supported.");
        }

        return true;
    }

    /// <summary>
    /// A child asking to be shown makes the whole row be brought into view by the container; which
    /// child asked is not used.
    /// </summary>
    public void BringIntoView(IEditionContext child) => ParentEditionContext!.BringIntoView(this);

    /// <summary>
    /// Hooked to the preview key event, so it sees keys before the focused cell editor does.
    /// </summary>
    public void OnPreviewKeyDownEvent(object sender, KeyEventArgs e)
    {
        // Pressing ctrl + enter creates a new row after the current one
        if (e.Key == Key.Enter && !e.IsRepeat &&
            Keyboard.Modifiers == ModifierKeys.Control)
        {
            CreateNewItemAfter();
            // Marking the event handled keeps the Enter from also reaching the cell editor.
            e.Handled = true;
        }
    }

    /// <summary>
    /// Read straight from the model; bindings learn of a change only through RefreshLevelStyling.
    /// </summary>
    public int Level => m_modelDocumentItem.Level;

    /// <summary>
    /// Both flags query the global feature manager on each read, so no value is cached here.
    /// </summary>
    public bool IsLevelFeatureEnabled =>
        ServiceProvider.GetGlobalService<IFeatureManager>().IsHierarchicalLevelsEnabled;

    public bool IsJiraFeatureEnabled =>
        ServiceProvider.GetGlobalService<IFeatureManager>().IsJiraIntegrationEnabled;

    /// <summary>
    /// The link is read from the model item, so it reflects whatever JiraSyncOperations last wrote
    /// to it.
    /// </summary>
    public bool IsJiraLinked => JiraSyncOperations.LinkedKey(m_modelDocumentItem) is not null;

    public bool IsJiraUnlinked => !IsJiraLinked;

    // Indentation rendered in the leading column only, so the cell editors
    // themselves stay aligned across rows of mixed Level.
    public Thickness IndentMargin =>
        new(2 + (IsLevelFeatureEnabled ? (Level - 1) * 24 : 0), 0, 0, 0);

    /// Whether this row is a 'Title' item at a Level with a configured style.
    /// False when the Level feature is off, so documents without configured
    /// styles render exactly as plain rows.
    public bool ApplyLevelStyle =>
        IsLevelFeatureEnabled && IsTitleItem && CurrentLevelStyle is not null;

    // The outline label is part of the Level feature; with it off, rows show no
    // hierarchy cues at all.
    public string OutlineNumber => IsLevelFeatureEnabled ? m_outlineNumber : null;

    /// <summary>
    /// False when the Level feature is off, because OutlineNumber is then null, and also before any
    /// number has been set.
    /// </summary>
    public bool HasOutlineNumber => !string.IsNullOrEmpty(OutlineNumber);

    /// <summary>
    /// 12 applies when the document has no style for this Level or the row is not in a structured
    /// document.
    /// </summary>
    public double LevelFontSize => CurrentLevelStyle?.FontSize ?? 12;

    /// <summary>
    /// Only an explicit Bold of true gives bold; a missing style or a missing flag gives normal
    /// weight.
    /// </summary>
    public FontWeight LevelFontWeight =>
        CurrentLevelStyle?.Bold == true ? FontWeights.Bold : FontWeights.Normal;

    public FontStyle LevelFontStyle =>
        CurrentLevelStyle?.Italic == true ? FontStyles.Italic : FontStyles.Normal;

    /// Color resolved per read from the Level's style; black when unset or invalid.
    public Brush LevelForeground
    {
        // A new brush is parsed on every read by the WPF BrushConverter, which accepts forms such
        // as a color name or a hex value.
        get
        {
            var colorText = CurrentLevelStyle?.Color;
            if (!string.IsNullOrWhiteSpace(colorText))
            {
                try
                {
                    // A string the converter cannot parse throws, and the empty catch turns that
                    // into the black fallback below.
                    return (Brush)new BrushConverter().ConvertFromString(colorText);
                }
                catch
                {
                }
            }
            return Brushes.Black;
        }
    }

    // Direct model write; the editor then renumbers every row's outline label.
    internal void DoSetLevel(int level)
    {
        // Writes the model without registering an undo action; the undoable path is ChangeLevel.
        m_modelDocumentItem.Level = level;
        // Styling is refreshed before renumbering. The renumbering only happens when the
        // container's own parent is the tabular editor.
        RefreshLevelStyling();
        (Parent?.ParentEditionContext as StructuredDocumentTabularEditorVM)?.RefreshOutlineNumbers();
    }

    // Titles at several Levels change indent/size/weight/italic/color, so every
    // presentation value is recomputed and the view re-queried on any change.
    internal void RefreshLevelStyling()
    {
        // The feature flags and the outline label are raised too, since indent, styling and the
        // label all depend on the Level feature.
        OnPropertyChanged(nameof(Level));
        OnPropertyChanged(nameof(IsLevelFeatureEnabled));
        OnPropertyChanged(nameof(IsJiraFeatureEnabled));
        OnPropertyChanged(nameof(IndentMargin));
        OnPropertyChanged(nameof(ApplyLevelStyle));
        OnPropertyChanged(nameof(LevelFontSize));
        OnPropertyChanged(nameof(LevelFontWeight));
        OnPropertyChanged(nameof(LevelFontStyle));
        OnPropertyChanged(nameof(LevelForeground));
        OnPropertyChanged(nameof(OutlineNumber));
        OnPropertyChanged(nameof(HasOutlineNumber));
    }

    // Skips the notification when the number is unchanged.
    internal void SetOutlineNumber(string number)
    {
        // A plain string comparison, so setting the same label twice raises nothing.
        if (m_outlineNumber == number)
        {
            return;
        }
        m_outlineNumber = number;
        OnPropertyChanged(nameof(OutlineNumber));
        OnPropertyChanged(nameof(HasOutlineNumber));
    }

    /// Computed outline labels do not need model persistence.
    private string m_outlineNumber;

    /// A heading item.
    private bool IsTitleItem => m_modelDocumentItem.IsHeadingItem();

    /// <summary>
    /// Only an item whose IdContext is a structured document can have a level style; any other item
    /// gets null, and every style-based value falls back to its default.
    /// </summary>
    private IStructuredDocumentLevelStyle CurrentLevelStyle =>
        m_modelDocumentItem.IdContext is IStructuredDocument document
            ? document.Configuration.GetLevelStyle(Level)
            : null;

    /// <summary>
    /// The only way to change IsCut, whose setter is private.
    /// </summary>
    internal void SetCut(bool cut)
    {
        // An unchanged flag returns before anything is raised or propagated.
        if (IsCut == cut)
        {
            return;
        }

        IsCut = cut;
        OnPropertyChanged(nameof(IsEditingEnabled));

        // The cells and link groups are told the context changed, so they can re-evaluate against
        // the new IsEditingEnabled.
        OnParentEditionContextUpdated();
    }

    public override void OnParentEditionContextUpdated()
    {
        // The base update runs first, then every cell and every link root group is notified in
        // turn.
        base.OnParentEditionContextUpdated();
        foreach (var attributeValue in m_attributeValues)
        {
            attributeValue.OnParentEditionContextUpdated();
        }
        foreach (var linkGroup in m_linkGroups)
        {
            linkGroup.OnParentEditionContextUpdated();
        }
    }

    internal IStructuredDocumentItem ModelDocumentItem => m_modelDocumentItem;

    internal Guid UniqueId => m_modelDocumentItem.UniqueId;

    /// The type name of the model item
    internal string ItemTypeName => m_modelDocumentItem.Type.Name;

    /// <summary>
    /// Creates a new model item of the given type in the document. The view model has no container
    /// yet, so Parent is null until one is assigned.
    /// </summary>
    internal static StructuredDocumentItemVM Create(
        IStructuredDocumentItemType modelItemType,
        IStructuredDocument modelDocument)
    {
        return new StructuredDocumentItemVM(modelDocument.CreateItem(modelItemType));
    }

    /// <summary>
    /// The object initializer sets the base ParentEditionContext directly, so the Parent setter's
    /// Index and HasChildren notifications are not raised here.
    /// </summary>
    internal static StructuredDocumentItemVM Create(
        IStructuredDocumentItem modelItem,
        StructuredDocumentItemContainerVM parent)
    {
        return new StructuredDocumentItemVM(modelItem)
        {
            ParentEditionContext = parent
        };
    }

    /// <summary>
    /// Wraps a duplicate of the model item in a new view model that has no container; the caller
    /// has to place it.
    /// </summary>
    internal static StructuredDocumentItemVM Duplicate(StructuredDocumentItemVM item)
    {
        return new StructuredDocumentItemVM(item.ModelDocumentItem.Duplicate());
    }

    /// <summary>
    /// True when any cell's search text contains the given text, ignoring case under the current
    /// culture; cells with a null search text never match. For example, "abc" matches a cell
    /// reading "xABCy". An empty text matches any row with at least one non-null search text.
    /// </summary>
    internal bool MatchesSearchText(string text)
    {
        if (m_attributeValues.Any((attributeValue) =>
            attributeValue.GetSearchText()?.Contains(text,
                StringComparison.CurrentCultureIgnoreCase) == true))
        {
            return true;
        }

        return false;
    }

    // Searched scope = the item's attribute values.
    internal IEnumerable<string> AttributeSearchTexts =>
        m_attributeValues.Select(attributeValue => attributeValue.GetSearchText());

    /// <summary>
    /// A null column name, or a name no cell has, gives null instead of throwing.
    /// </summary>
    internal string GetColumnSearchText(string attributeName) =>
        attributeName is not null ? this[attributeName]?.GetSearchText() : null;

    /// <summary>
    /// Finds cells by exact Name; if two cells share a name the first wins, and an unknown name
    /// gives null.
    /// </summary>
    public AttributeValueVM this[string attributeName]
    {
        get
        {
            return m_attributeValues.FirstOrDefault(x => x.Name == attributeName);
        }
    }

    /// <summary>
    /// GetOrCreateLinksRootGroup keeps this to at most one root group per direction, so it never
    /// holds more than two.
    /// </summary>
    public IObservableReadOnlyCollection<LinksRootGroupVM> LinkGroups => m_linkGroups;

    /// <summary>
    /// Root groups are created only for non-empty batches of relations and removed once their last
    /// document group goes, so a non-zero count means at least one link is shown.
    /// </summary>
    public bool AreLinksVisible => m_linkGroups.Count > 0;

    /// <summary>
    /// Plain view state with change notification; nothing else in this class reacts to it.
    /// </summary>
    public bool IsSelected
    {
        get => m_isSelected;
        set
        {
            if (m_isSelected == value)
            {
                return;
            }

            m_isSelected = value;

            OnPropertyChanged(nameof(IsSelected));
        }
    }

    /// <summary>
    /// Any change also raises IsEditingEnabled, because that property depends on this flag.
    /// </summary>
    public bool IsCut
    {
        get => m_isCut;
        private set
        {
            if (m_isCut == value)
            {
                return;
            }

            m_isCut = value;
            OnPropertyChanged(nameof(IsEditingEnabled));
            OnPropertyChanged(nameof(IsCut));
        }
    }

    /// <summary>
    /// Set from outside the row by find navigation; only change notification happens here.
    /// </summary>
    public bool IsCurrentFindMatch
    {
        get => m_isCurrentFindMatch;
        internal set
        {
            if (m_isCurrentFindMatch == value)
            {
                return;
            }

            m_isCurrentFindMatch = value;

            OnPropertyChanged(nameof(IsCurrentFindMatch));
        }
    }

    public bool IsCollapsed
    {
        get => m_isCollapsed;
        set
        {
            if (m_isCollapsed == value)
            {
                return;
            }

            // The flag is stored and raised before the container is told, so the container sees
            // the new value when it reacts.
            m_isCollapsed = value;

            OnPropertyChanged(nameof(IsCollapsed));
            // A row without a container only records the flag.
            Parent?.OnItemCollapsedChanged();
        }
    }

    /// Collapse state, a view concern rather than part of the item's model value.
    private bool m_isCollapsed;

    /// <summary>
    /// Used for the accessible name and the history title. For cells with search texts [null, "  ",
    /// "Intro"] it returns "Intro". When every text is blank it returns the UniqueId in hyphenated
    /// "D" form.
    /// </summary>
    private string RowLabel()
    {
        var label = m_attributeValues
            .Select(attributeValue => attributeValue.GetSearchText())
            .FirstOrDefault(text => !string.IsNullOrWhiteSpace(text));
        return string.IsNullOrWhiteSpace(label)
            ? UniqueId.ToString("D")
            : label;
    }

    private StructuredDocumentItemVM(IStructuredDocumentItem modelItem)
    {
        // All commands are created before the model item is assigned; none of them runs during
        // construction.
        NewItemAfterCommand = new DelegateCommand(CreateNewItemAfter);
        ToggleCollapsedCommand = new DelegateCommand(() => IsCollapsed = !IsCollapsed);
        NewItemBeforeCommand = new DelegateCommand(CreateNewItemBefore);
        DuplicateItemCommand = new DelegateCommand(DuplicateItem);
        DeleteItemCommand = new DelegateCommand(RemoveItem);
        RowHistoryCommand = new DelegateCommand(ShowRowHistory);
        IncreaseLevelCommand = new DelegateCommand(() => ChangeLevel(+1));
        DecreaseLevelCommand = new DelegateCommand(() => ChangeLevel(-1));
        LinkJiraCommand = new DelegateCommandAsync(LinkJiraAsync, false);
        CreateJiraIssueCommand = new DelegateCommandAsync(CreateJiraIssueAsync, false);
        OpenJiraCommand = new DelegateCommand(OpenJira);
        UnlinkJiraCommand = new DelegateCommand(UnlinkJira);
        // The model item has to be set before the cell and link view models are built from it.
        m_modelDocumentItem = modelItem;

        // Cells and links are built from the current model contents before the change handlers are
        // attached, so those contents are not added a second time.
        CreateAttributeValueVMs();
        CreateLinksVMs();

        // The default collection view is shared by every binding that uses it, so this sort order
        // applies to all of them and groups are ordered by Direction.
        LinksView.SortDescriptions.Add(
            new SortDescription(nameof(LinksGroupVM.Direction), ListSortDirection.Ascending));

        // Attach to handle changes in the model
        m_modelDocumentItem.AttributeValues.CollectionChanged +=
            OnAttributesCollectionChangedEvent;
        // These subscriptions hold this view model alive through the model's collections until
        // Dispose removes them.
        m_modelDocumentItem.OutgoingRelations.CollectionChanged +=
            OnOutgoingRelationsCollectionChangedEvent;
        m_modelDocumentItem.IncomingRelations.CollectionChanged +=
            OnIncomingRelationsCollectionChangedEvent;
    }

    /// <summary>
    /// Fetched on each use; WPF returns the same default view for the same collection.
    /// </summary>
    private ICollectionView LinksView => CollectionViewSource.GetDefaultView(m_linkGroups);

    private void CreateNewItemAfter()
    {
        // The container decides where the new row goes and what it contains; this row only names
        // itself as the anchor.
        Parent.CreateNewItemAfter(this);
    }

    private void CreateNewItemBefore()
    {
        Parent.CreateNewItemBefore(this);
    }

    /// <summary>
    /// Duplication happens in the container, which can use the static Duplicate helper.
    /// </summary>
    private void DuplicateItem() => Parent.DuplicateItem(this);

    // Removes the row together with its child rows.
    private void RemoveItem()
    {
        // The levels snapshot is taken before anything is removed, so the span is measured on the
        // current layout.
        var levels = Parent.Items.Select(i => i.Level).ToList();
        var index = Index;
        // The count includes this row itself. For example, a span of 3 from index 1 takes rows 1,
        // 2 and 3.
        var count = ItemSubtree.SpanLength(levels, index);
        var items = Enumerable.Range(index, count).Select(i => Parent.Items[i]).ToList();
        // All rows go into a single action, so one undo restores the row and its children
        // together.
        ActionManager.RegisterAndDo(new RemoveDocumentItemsAction(items));
    }

    // Shift the row's Level by delta, within 1 to 9, as an undoable action.
    internal void ChangeLevel(int delta)
    {
        // The new Level is clamped into the ItemSubtree range. For example, increasing a row
        // already at MAX_LEVEL clamps back to the same value and returns below with no action
        // registered.
        var newLevel = Math.Clamp(Level + delta, ItemSubtree.MIN_LEVEL, ItemSubtree.MAX_LEVEL);
        // Without an action manager the level is left unchanged, because the change has to go
        // through an undoable action.
        if (newLevel == Level || ActionManager is null)
        {
            return;
        }
        ActionManager.RegisterAndDo(new ChangeDocumentItemLevelAction(this, newLevel));
    }

    /// Link this row to an existing Jira issue, then pull the issue's status and assignee when the project is bound to a site.
    private async Task LinkJiraAsync()
    {
        // Linking only applies when the pane holds a structured document.
        if (DocumentPane?.Document is not IStructuredDocument document)
        {
            return;
        }

        var workspace = DocumentPane?.Workspace;
        var relativePath = document.File.ProjectRelativePath;
        var containerPath = workspace?.CurrentProject?.ContainerFullPath;
        // Each step needs the one before: no project gives no binding, no binding no host, and no
        // host no stored credential.
        var binding = containerPath is null ? null : JiraProjectBinding.Load(containerPath);
        var host = binding is null ? null : JiraCredentialService.HostOf(binding.BaseUrl);
        var credential = host is not null ? new JiraCredentialService().Get(host) : null;

        // The prompt is prefilled with the current linked key and the bound project key; a null
        // result means the user cancelled.
        var key = ServiceProvider.GetGlobalService<IJiraDialogService>().PromptIssueKey(
            JiraSyncOperations.LinkedKey(m_modelDocumentItem), binding?.ProjectKey);
        if (key is null)
        {
            return;
        }

        // The link is written and saved before any network call, so it survives a failed status
        // pull.
        JiraSyncOperations.LinkItem(document, m_modelDocumentItem, key);
        document.Save();

        // Without a binding or credential the row stays linked locally and the user is told how to
        // enable the pull.
        if (binding is null || credential is null)
        {
            MessageBox.Show("Linked to " + key +
                    ". Bind the project to your Jira site (Tools → Jira settings) to pull the issue's status and assignee.",
                "Jira", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else
        {
            try
            {
                using var client = new JiraClient(binding.BaseUrl,
                    credential.Value.Item1, credential.Value.Item2);
                // A null issue means the site did not return it; the saved link is kept anyway.
                var issue = await client.GetIssueAsync(key);
                if (issue is null)
                {
                    MessageBox.Show(key + " was not found on " + host +
                            " (deleted, moved, or not visible to you). The link was kept.",
                        "Jira", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    JiraSyncOperations.ApplyIssue(document, m_modelDocumentItem, issue);
                    // A failure to list assignable users is swallowed, so the status and assignee
                    // already applied are still saved below.
                    try
                    {
                        var assignableUsers = await client.GetAssignableUsersAsync(
                            binding.ProjectKey, 200);
                        JiraSyncOperations.SeedAssigneeChoices(document,
                            m_modelDocumentItem.Type, assignableUsers);
                    }
                    catch (Exception)
                    {
                    }
                    // A second save stores the pulled issue data on top of the link saved earlier.
                    document.Save();
                }
            }
            catch (Exception exception)
            {
                // Any error from the client lands here after the link was already saved, so the
                // message reports it as kept.
                MessageBox.Show("Linked to " + key +
                        ", but its status could not be pulled from Jira:\n" + exception.Message,
                    "Jira", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Runs on every path that got a key, whether the pull worked or not, so the open view and
        // the Jira status are reloaded from the saved file.
        workspace?.ReloadOpenDocument(relativePath);
        workspace?.JiraStatus.RequestRefresh();
    }

    /// Create a Jira issue for this row, link the row to it, pull its status and assignee and add a link back to the row.
    private async Task CreateJiraIssueAsync()
    {
        if (DocumentPane?.Document is not IStructuredDocument document)
        {
            return;
        }

        var workspace = DocumentPane?.Workspace;
        var relativePath = document.File.ProjectRelativePath;
        var containerPath = workspace?.CurrentProject?.ContainerFullPath;
        var binding = containerPath is null ? null : JiraProjectBinding.Load(containerPath);
        var host = binding is null ? null : JiraCredentialService.HostOf(binding.BaseUrl);
        var credential = host is not null ? new JiraCredentialService().Get(host) : null;
        // Creating an issue also needs a project key, which linking to an existing issue does not.
        if (binding is null || credential is null || string.IsNullOrWhiteSpace(binding.ProjectKey))
        {
            MessageBox.Show(
                "Bind this project to your Jira site first (site URL, project key and your API token).",
                "Jira", MessageBoxButton.OK, MessageBoxImage.Information);
            // The Jira settings command is opened right after the message so the binding can be
            // filled in.
            workspace?.JiraSettingsCommand.Execute(null);
            return;
        }

        // Tells the catch block which message to show and decides whether the document is reloaded
        // at the end.
        var createIssueWasCreated = false;
        try
        {
            using var client = new JiraClient(binding.BaseUrl,
                credential.Value.Item1, credential.Value.Item2);
            var project = await client.GetProjectAsync(binding.ProjectKey);
            IReadOnlyList<JiraUser> assignableUsers;
            try
            {
                // Without the assignable users the dialog still opens, with an empty list.
                assignableUsers = await client.GetAssignableUsersAsync(binding.ProjectKey, 200);
            }
            catch (Exception)
            {
                assignableUsers = Array.Empty<JiraUser>();
            }
            var dialog = new JiraCreateIssueVM(client, project, assignableUsers,
                JiraSyncOperations.SummaryFor(m_modelDocumentItem),
                JiraSyncOperations.DescriptionFor(m_modelDocumentItem));
            // A cancelled dialog, or one that reports no created key, returns from inside the try,
            // so nothing is linked or reloaded.
            if (!ServiceProvider.GetGlobalService<IJiraDialogService>().ShowCreateIssue(dialog)
                || dialog.CreatedKey is not {} key)
            {
                return;
            }

            // Set before linking, so any later failure is reported as a linking failure on an
            // issue that already exists.
            createIssueWasCreated = true;
            JiraSyncOperations.LinkItem(document, m_modelDocumentItem, key);
            var issue = await client.GetIssueAsync(key);
            // A null issue leaves the row linked but without pulled status.
            if (issue is not null)
            {
                JiraSyncOperations.ApplyIssue(document, m_modelDocumentItem, issue);
            }
            // Assignee choices are seeded from the list fetched before the dialog, which may be
            // empty.
            JiraSyncOperations.SeedAssigneeChoices(document, m_modelDocumentItem.Type, assignableUsers);
            document.Save();

            // The link back to the row is optional; a failure leaves the issue as created.
            try
            {
                // The remote link is titled with the file name, a "›" separator and the row label,
                // and uses the summary from the dialog.
                await client.AddRemoteLinkAsync(key,
                    JiraSyncOperations.RemoteLinkGlobalId(document, m_modelDocumentItem),
                    JiraSyncOperations.RemoteLinkUrl(document, m_modelDocumentItem, binding.WebLinkBase),
                    document.File.Name + " › " + JiraSyncOperations.RowLabel(m_modelDocumentItem),
                    dialog.Summary);
            }
            catch (Exception)
            {
            }
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                (createIssueWasCreated ?
                    "The issue was created, but linking it failed:\n" :
                    "Could not create the issue:\n") +
                exception.Message,
                "Jira", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        // Reloading only happens once an issue exists, because only then has the document been
        // changed.
        if (createIssueWasCreated)
        {
            workspace?.ReloadOpenDocument(relativePath);
            workspace?.JiraStatus.RequestRefresh();
        }
    }

    /// Open the row's linked issue in the browser.
    private void OpenJira()
    {
        var key = JiraSyncOperations.LinkedKey(m_modelDocumentItem);
        // If there is no document pane the whole chain gives null, and the row is handled as
        // having no binding.
        var containerPath = DocumentPane?.Workspace.CurrentProject?.ContainerFullPath;
        var binding = containerPath is not null ? JiraProjectBinding.Load(containerPath) : null;
        if (key is null || binding is null)
        {
            // A present key means the binding is the missing part; otherwise the row is reported
            // as unlinked.
            MessageBox.Show(key is not null ?
                    "Bind the project to a Jira site first (Tools → Jira settings)." :
                    "This row is not linked to a Jira issue yet — use Jira → Link to issue first.",
                "Jira", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Trailing slashes are trimmed from the base URL so that exactly one slash comes before
        // "browse".
        var url = binding.BaseUrl.TrimEnd('/') + "/browse/" + key;
        // Only an absolute http or https address is opened; anything else is dropped with no
        // message.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            return;
        }

        // UseShellExecute makes the operating system open the URL with its default handler.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// Remove the Jira link from this row, then save and reload the document.
    private void UnlinkJira()
    {
        if (DocumentPane?.Document is not IStructuredDocument document)
        {
            return;
        }

        var workspace = DocumentPane?.Workspace;
        var relativePath = document.File.ProjectRelativePath;
        // Removes the link from the model, saves, then reloads, the same order the link path uses.
        JiraSyncOperations.UnlinkItem(m_modelDocumentItem);
        document.Save();

        workspace?.ReloadOpenDocument(relativePath);
        workspace?.JiraStatus.RequestRefresh();
    }

    private void ShowRowHistory()
    {
        // Without a document pane there is no workspace to show the history in.
        if (DocumentPane is not {} documentPane)
        {
            return;
        }
        // The history is looked up by the row's UniqueId within the pane's document path, and
        // RowLabel serves as its title.
        documentPane.Workspace.VersionsTool.ShowItemHistory(
            UniqueId, documentPane.DocumentRelativePath, RowLabel());
    }

    private void CreateAttributeValueVMs()
    {
        foreach (var attributeValue in m_modelDocumentItem.AttributeValues)
        {
            CreateAttributeValueVM(attributeValue);
        }
    }

    private void CreateAttributeValueVM(IAttributeValue attributeValue)
    {
        // New cells are appended, so after a change notification the cell order can differ from
        // the model's order.
        var attributeValueVM = AttributeValueVM.Create(attributeValue, this);
        m_attributeValues.Add(attributeValueVM);
        // Relays cell changes such as severity and Jira choices; the removal methods and Dispose
        // detach it again.
        attributeValueVM.PropertyChanged += OnAttributeValuePropertyChangedEvent;

        if (attributeValueVM is PlainTextAttributeValueVM plainTextAttribute)
        {
            // Plain text cells also update the accessible name as the user types, since RowLabel
            // reads the cells' search texts.
            plainTextAttribute.ValueTBSM.TextChanged += (s, e) =>
                OnPropertyChanged(nameof(AccessibleName));
        }
    }

    private void OnAttributeValuePropertyChangedEvent(object sender, PropertyChangedEventArgs e)
    {
        // A cell's severity change is raised under the row's name as well, because the row's value
        // is computed from its cells.
        if (e.PropertyName == nameof(HighestIssueSeverity))
        {
            OnPropertyChanged(nameof(HighestIssueSeverity));
        }

        // A changed Assignee is pushed to the linked issue; Status is owned by the site's workflow and cannot be set here.
        if (e.PropertyName == nameof(SingleSelectionAttributeValueVM.SelectedChoice) &&
            sender is SingleSelectionAttributeValueVM progressCell &&
            IsJiraFeatureEnabled && IsJiraLinked)
        {
            if (progressCell.Name == "Jira Assignee")
            {
                // Started without awaiting, and the return skips the status check.
                _ = PushAssigneeAsync(progressCell);
                return;
            }
            if (progressCell.Name == "Jira Status")
            {
                // The path is read before the message box, in case the pane changes while the
                // message is open.
                var workspace = DocumentPane?.Workspace;
                var relativePath =
                    (DocumentPane?.Document as IStructuredDocument)?.File.ProjectRelativePath;
                MessageBox.Show(
                    "Jira statuses follow the site's workflow, so they cannot be set from here. Change the status in Jira and use Tools → Refresh Jira statuses.",
                    "Jira", MessageBoxButton.OK, MessageBoxImage.Information);
                // The document is reloaded rather than keeping the status the user picked.
                workspace?.ReloadOpenDocument(relativePath);
            }
        }
    }

    /// Assign the linked issue in Jira to the chosen assignee (or remove the assignee), after confirmation; any refusal restores the document.
    private async Task PushAssigneeAsync(SingleSelectionAttributeValueVM cell)
    {
        if (DocumentPane?.Document is not IStructuredDocument document)
        {
            return;
        }

        var workspace = DocumentPane?.Workspace;
        var relativePath = document.File.ProjectRelativePath;

        // Every exit after a user-facing message reloads the document, so a refused or failed
        // change does not stay in the cell.
        void Reload() => workspace?.ReloadOpenDocument(relativePath);

        var key = JiraSyncOperations.LinkedKey(m_modelDocumentItem);
        var name = cell.SelectedChoice?.Name;
        // No linked key or no selected name returns without a reload.
        if (key is null || name is null)
        {
            return;
        }

        var containerPath = workspace?.CurrentProject?.ContainerFullPath;
        var binding = containerPath is null ? null : JiraProjectBinding.Load(containerPath);
        var host = binding is null ? null : JiraCredentialService.HostOf(binding.BaseUrl);
        var credential = host is not null ? new JiraCredentialService().Get(host) : null;
        if (binding is null || credential is null)
        {
            MessageBox.Show(
                "Bind this project to your Jira site first (Tools → Jira settings) — the assignee is changed in Jira, not just locally.",
                "Jira", MessageBoxButton.OK, MessageBoxImage.Information);
            Reload();
            return;
        }

        // A failed lookup means the name has no account on the site. A successful lookup can still
        // give a null account, which means the assignee is to be removed.
        if (!JiraSyncOperations.TryResolveAssigneeAccount(
                m_modelDocumentItem, name, out var accountId))
        {
            MessageBox.Show("'" + name +
                    "' has no Jira account associated (a historic assignee that is no longer assignable). Pick one of the site's assignable users.",
                "Jira", MessageBoxButton.OK, MessageBoxImage.Warning);
            Reload();
            return;
        }

        // The wording follows the lookup result: a null account asks to remove the assignee, and
        // any other account asks to assign that user.
        if (MessageBox.Show(accountId is null ?
                    "Remove the assignee of " + key + " in Jira?" :
                    $"Assign {key} to {name} in Jira?",
                "Jira", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            Reload();
            return;
        }

        try
        {
            using var client = new JiraClient(binding.BaseUrl,
                credential.Value.Item1, credential.Value.Item2);
            // After assigning, the issue is fetched again so the row shows what the site actually
            // stored.
            await client.AssignIssueAsync(key, accountId);
            var issue = await client.GetIssueAsync(key);
            if (issue is not null)
            {
                JiraSyncOperations.ApplyIssue(document, m_modelDocumentItem, issue);
            }
            document.Save();
            Reload();
        }
        catch (Exception exception)
        {
            // The note about unassigned issues is always appended, because the error alone may not
            // say why a removal was refused.
            MessageBox.Show(
                "Jira did not accept the assignment:\n" + exception.Message +
                "\n\nNote: removing an assignee requires the site setting \"Allow unassigned issues\".",
                "Jira", MessageBoxButton.OK, MessageBoxImage.Error);
            Reload();
        }
    }

    private void CreateLinksVMs()
    {
        // Outgoing groups are built before incoming ones; the sorted links view orders them by
        // Direction anyway.
        CreateLinksVMs(m_modelDocumentItem.OutgoingRelations, ELinksDirection.Outgoing);
        CreateLinksVMs(m_modelDocumentItem.IncomingRelations, ELinksDirection.Incoming);
    }

    private void CreateLinksVMs(IEnumerable<IElementsRelation> relations,
        ELinksDirection direction)
    {
        // An empty batch returns before a root group is created, so no empty root group is added.
        if (!relations.Any())
        {
            return;
        }

        var rootGroup = GetOrCreateLinksRootGroup(direction);
        var newLinksCreated = false;

        // First group links by target document relation
        foreach (var documentsRelationGroup in relations.GroupBy(r => r.DocumentsRelation))
        {
            // One document group per documents relation under the root, reused when it already
            // exists.
            var linksGroup = GetOrCreateLinksDocumentGroup(rootGroup, documentsRelationGroup.Key);
            var groupNewLinksCreated = false;

            foreach (var item in documentsRelationGroup)
            {
                var linkVM = LinkVM.Create(item, rootGroup.Direction, linksGroup);
                linksGroup.AddLink(linkVM);

                // One new link in a group is enough to expand that group; the root group expands
                // if any group had one.
                groupNewLinksCreated |= item.IsNew;
            }

            if (groupNewLinksCreated)
            {
                linksGroup.IsExpanded = true;
                newLinksCreated = true;
            }
        }

        if (newLinksCreated)
        {
            rootGroup.IsExpanded = true;
        }
    }

    private void RemoveLinksVMs(
        IEnumerable<IStructuredDocumentItemRelation> relations,
        ELinksDirection direction)
    {
        // With no root group for the direction, no links of that direction are shown, so there is
        // nothing to remove.
        var rootGroup = GetLinksRootGroup(direction);
        if (rootGroup is null)
        {
            return;
        }

        foreach (var relation in relations)
        {
            var documentsRelation = relation.DocumentsRelation;
            // Relations with no matching group or link are skipped instead of failing.
            if (rootGroup.GetLinksGroup(documentsRelation) is not {} linksGroup)
            {
                continue;
            }

            if (linksGroup.GetLink(relation) is not {} linkVM)
            {
                continue;
            }

            linksGroup.RemoveLink(linkVM);
            // The link is removed from its group before it is disposed.
            linkVM.Dispose();
        }

        // Remove and dispose any empty links group
        foreach (var linksGroup in rootGroup.Children.Cast<LinksDocumentGroupVM>().ToArray())
        {
            if (linksGroup.Children.Count == 0)
            {
                rootGroup.RemoveLinksGroup(linksGroup);
                linksGroup.Dispose();
            }
        }

        // Remove and dispose the root links group
        if (rootGroup.Children.Count == 0)
        {
            // Dropping the empty root group keeps the rule that root groups always hold links,
            // which AreLinksVisible depends on.
            m_linkGroups.Remove(rootGroup);
            rootGroup.Dispose();
        }
    }

    private LinksRootGroupVM GetOrCreateLinksRootGroup(ELinksDirection direction)
    {
        var rootGroup = GetLinksRootGroup(direction);
        if (rootGroup is null)
        {
            // A new root group is added to m_linkGroups and so appears in the sorted links view.
            rootGroup = LinksRootGroupVM.Create(direction, this);
            m_linkGroups.Add(rootGroup);
        }

        return rootGroup;
    }

    private static LinksDocumentGroupVM GetOrCreateLinksDocumentGroup(
        LinksRootGroupVM rootGroup,
        IDocumentsRelation documentsRelation)
    {
        // An existing group for this documents relation is reused, so links that share a relation
        // end up under one node.
        var linksGroup = GetLinksDocumentGroup(rootGroup, documentsRelation);
        if (linksGroup is null)
        {
            linksGroup = LinksDocumentGroupVM.Create(
                documentsRelation, rootGroup.Direction, rootGroup);
            rootGroup.AddLinksGroup(linksGroup);
        }

        return linksGroup;
    }

    /// <summary>
    /// At most one root group exists per direction, so the first match is the only one.
    /// </summary>
    private LinksRootGroupVM GetLinksRootGroup(ELinksDirection direction) =>
        m_linkGroups.FirstOrDefault(x => x.Direction == direction);

    private static LinksDocumentGroupVM GetLinksDocumentGroup(
        LinksRootGroupVM rootGroup,
        IDocumentsRelation documentsRelation) =>
        rootGroup.GetLinksGroup(documentsRelation);

    private void OnAttributesCollectionChangedEvent(
        object sender, NotifyCollectionChangedEventArgs e)
    {
        // A reset gives no item lists, so every cell is dropped and rebuilt from the model's
        // current attribute values.
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            // Remove existing attribute value views
            RemoveAllAttributeValueVMs();

            // Rebuild attribute values
            foreach (var item in m_modelDocumentItem.AttributeValues)
            {
                CreateAttributeValueVM(item);
            }

            return;
        }

        // Old items are removed before new ones are added, so a Replace, which has both lists,
        // swaps the cell for that attribute.
        if (e.OldItems is not null)
        {
            foreach (IAttributeValue attributeValue in e.OldItems)
            {
                RemoveAttributeValueVM(attributeValue);
            }
        }

        if (e.NewItems is not null)
        {
            foreach (IAttributeValue attributeValue in e.NewItems)
            {
                CreateAttributeValueVM(attributeValue);
            }
        }
    }

    /// <summary>
    /// Cells are matched to model values by Name, and the first cell with that name is removed.
    /// </summary>
    private void RemoveAttributeValueVM(IAttributeValue attributeValue)
    {
        var attributeValueVM = m_attributeValues
            .FirstOrDefault(vm => vm.Name == attributeValue.Name);
        if (attributeValueVM is null)
        {
            return;
        }

        // The handler is detached before removal and disposal, so a disposing cell cannot reach
        // this row.
        attributeValueVM.PropertyChanged -= OnAttributeValuePropertyChangedEvent;
        m_attributeValues.Remove(attributeValueVM);
        attributeValueVM.Dispose();
    }

    private void RemoveAllAttributeValueVMs()
    {
        // Detach event
        foreach (var attributeValueVM in m_attributeValues)
        {
            // Handlers are detached first, so clearing and disposing raise nothing back into this
            // row.
            attributeValueVM.PropertyChanged -= OnAttributeValuePropertyChangedEvent;
        }

        // Remove and dispose
        var attributeValuesVMs = new List<AttributeValueVM>(m_attributeValues);
        m_attributeValues.Clear();
        attributeValuesVMs.ForEach(vm => vm.Dispose());
    }

    private void OnOutgoingRelationsCollectionChangedEvent(
        object sender, NotifyCollectionChangedEventArgs e)
    {
        // Only Add and Remove are mapped to link changes; other actions such as Reset, Replace or
        // Move just raise AreLinksVisible below.
        if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems is not null)
        {
            CreateLinksVMs(e.NewItems.Cast<IStructuredDocumentItemRelation>(),
                ELinksDirection.Outgoing);
        }
        else if (e.Action == NotifyCollectionChangedAction.Remove && e.OldItems is not null)
        {
            RemoveLinksVMs(e.OldItems.Cast<IStructuredDocumentItemRelation>(),
                ELinksDirection.Outgoing);
        }

        // Raised after every change of the collection, even one that added or removed no groups.
        OnPropertyChanged(nameof(AreLinksVisible));
    }

    private void OnIncomingRelationsCollectionChangedEvent(
        object sender, NotifyCollectionChangedEventArgs e)
    {
        // Mirrors the outgoing handler for the incoming side, with the same limits on which
        // actions are handled.
        if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems is not null)
        {
            CreateLinksVMs(e.NewItems.Cast<IStructuredDocumentItemRelation>(),
                ELinksDirection.Incoming);
        }
        else if (e.Action == NotifyCollectionChangedAction.Remove && e.OldItems is not null)
        {
            RemoveLinksVMs(e.OldItems.Cast<IStructuredDocumentItemRelation>(),
                ELinksDirection.Incoming);
        }

        OnPropertyChanged(nameof(AreLinksVisible));
    }

    /// <summary>
    /// Filled and emptied only by the cell creation and removal methods and by Dispose.
    /// </summary>
    private readonly ObservableList<AttributeValueVM> m_attributeValues = new();

    /// <summary>
    /// Holds at most one root group per direction; see GetOrCreateLinksRootGroup and
    /// RemoveLinksVMs.
    /// </summary>
    private readonly ObservableList<LinksRootGroupVM> m_linkGroups = new();

    private bool m_isSelected;

    private bool m_isCut;

    private bool m_isCurrentFindMatch;

    /// <summary>
    /// The one model item this row wraps for its whole life; the readonly field is never
    /// reassigned.
    /// </summary>
    private readonly IStructuredDocumentItem m_modelDocumentItem;

    /// <summary>
    /// Puts the row's UniqueId in front of the base trace text.
    /// </summary>
    protected override string TraceInfo => $"UniqueId: {UniqueId}, {base.TraceInfo}";

    protected override void Dispose(bool disposing)
    {
        // Detach from active model events
        if (m_modelDocumentItem is not null)
        {
            // Model events are detached whether or not disposing is true, so a discarded row stops
            // receiving model changes.
            m_modelDocumentItem.AttributeValues.CollectionChanged -=
                OnAttributesCollectionChangedEvent;
            m_modelDocumentItem.OutgoingRelations.CollectionChanged -=
                OnOutgoingRelationsCollectionChangedEvent;
            m_modelDocumentItem.IncomingRelations.CollectionChanged -=
                OnIncomingRelationsCollectionChangedEvent;
        }

        foreach (var attributeValue in m_attributeValues)
        {
            attributeValue.PropertyChanged -= OnAttributeValuePropertyChangedEvent;
        }

        // Cells and link groups are disposed only when disposing is true, then the lists
        // themselves.
        if (disposing)
        {
            m_attributeValues.DisposeAll();
            m_attributeValues.Dispose();
            m_linkGroups.DisposeAll();
            m_linkGroups.Dispose();
        }

        // The base Dispose runs last, after this row's own cleanup.
        base.Dispose(disposing);
    }
}
