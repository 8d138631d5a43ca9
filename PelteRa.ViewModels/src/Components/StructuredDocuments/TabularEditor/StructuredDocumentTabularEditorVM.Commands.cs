using PelteRa.Export;
using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.Models.Common.Documents;
using PelteRa.Models.Common.Elements;
using PelteRa.Models.Common.Identification;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Components.StructuredDocuments.Items;
using PelteRa.Services.Configuration;
using PelteRa.Services.FeatureManagement;
using PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.Actions;
using PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.AttributeValues;
using PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.Relations.Actions;
using PelteRa.ViewModels.Export;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Utilities.DotNet.Observables;
using Utilities.DotNet.Services;
using Utilities.DotNet.WPF.AttachedProperties;
using Utilities.DotNet.WPF.Commands;

namespace PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor;

public sealed partial class StructuredDocumentTabularEditorVM
{
    /// <summary>
    /// Adds a new item.
    /// </summary>
    private void AddItem()
    {
        m_container.CreateNewItem();
    }

    /// <summary>
    /// Checks if items can be copied.
    /// </summary>
    private bool CanCopyItems()
    {
        return GetSelectedItems().Count > 0;
    }

    /// <summary>
    /// Checks if items can be cut.
    /// </summary>
    private bool CanCutItems()
    {
        return IsEditingEnabled && GetSelectedItems().Count > 0;
    }

    /// <summary>
    /// Checks if items can be pasted.
    /// </summary>
    private bool CanPasteItems()
    {
        return IsEditingEnabled && m_clipboard.HasItems && m_clipboard.SourceDocument == m_modelDocument;
    }

    /// <summary>
    /// Copies the selected items to the clipboard.
    /// </summary>
    private void CopyItems()
    {
        // Copy takes whole subtrees, so a selected parent brings its children along.
        var items = GetSelectedSubtrees();
        if (items.Count == 0)
            return;

        CopyToClipboard(items);
    }

    /// <summary>
    /// Marks the selected items as cut.
    /// </summary>
    private void CutItems()
    {
        if (GetSelectedItems().Count == 0 || !IsEditingEnabled)
            return;

        // Earlier cut markers are cleared first so only the newest cut set is shown as cut.
        foreach (var cutItem in Items.Where(item => item.IsCut))
            cutItem.SetCut(false);

        // Cutting an item also takes its children, so the clipboard and the cut
        // markers cover the whole selected subtrees.
        var cut = GetSelectedSubtrees().ToList();
        // The clipboard holds the model items while the markers go on the view models; both use
        // the same expanded list.
        m_clipboard.SetCut(cut.Select(item => item.ModelDocumentItem).ToList(), m_modelDocument);
        foreach (var item in cut)
            item.SetCut(true);
    }

    /// <summary>
    /// Pastes items from the clipboard into the document at the current cursor position.
    /// </summary>
    private void PasteItems()
    {
        if (!CanPasteItems())
            return;

        var selectedItems = GetSelectedItems();
        // Pastes after the last selected row in Items order, or at the end when nothing is
        // selected.
        int insertIndex = selectedItems.Count > 0 ? selectedItems[^1].Index + 1 : Items.Count;

        if (m_clipboard.IsCut)
        {
            // Map model items back to view-models in the vm collection.
            var movedViewModels = m_clipboard.CutOriginals
                .Select(model => Items.FirstOrDefault(vm => vm.ModelDocumentItem == model))
                .OfType<StructuredDocumentItemVM>()
                .ToList();

            foreach (var vm in movedViewModels)
                vm.SetCut(false);

            if (movedViewModels.Count > 0)
                m_container.MoveItems(movedViewModels, insertIndex);

            // After one move the clipboard turns into a copy, so a second paste duplicates instead
            // of moving again.
            m_clipboard.MarkAsCopied();
        }
        else
        {
            m_container.PasteItems(m_clipboard.Get(), insertIndex);
        }
    }

    /// <summary>
    /// Copies items to the clipboard.
    /// </summary>
    private void CopyToClipboard(IReadOnlyList<StructuredDocumentItemVM> items)
    {
        var originalItems = items.Select(item => item.ModelDocumentItem).ToList();
        // The clipboard gets duplicates for pasting plus the originals, which cut uses to find the
        // rows to move.
        var duplicatedItems = originalItems.Select(item => item.Duplicate()).ToList();
        m_clipboard.Set(duplicatedItems, originalItems, m_modelDocument);
    }

    /// <summary>
    /// Gets the items selected for an action (the tree checkbox selection).
    /// </summary>
    private IReadOnlyList<StructuredDocumentItemVM> GetSelectedItems()
    {
        return Items.Where(item => item.IsSelected).ToList();
    }

    /// <summary>
    /// The selection expanded for tree operations: every selected row plus all of its
    /// descendants, as expanded by the subtree helper.
    /// </summary>
    private IReadOnlyList<StructuredDocumentItemVM> GetSelectedSubtrees()
    {
        var levels = Items.Select(i => i.Level).ToList();
        var selected = Items.Select((item, index) => (item, index))
            .Where(x => x.item.IsSelected).Select(x => x.index);
        // ExpandToSubtrees works on level indices, so the result is mapped back to rows by
        // position.
        return ItemSubtree.ExpandToSubtrees(levels, selected)
            .Select(index => Items[index]).ToList();
    }

    /// <summary>
    /// Updates the commands when the clipboard content change.
    /// </summary>
    private void OnClipboardChangedEvent(object? sender, EventArgs e)
    {
        (PasteItemsCommand as DelegateCommand)?.RaiseCanExecuteChanged();
        (LinkItemsCommand as DelegateCommand)?.RaiseCanExecuteChanged();

        // Cut markers stay only while this document is the cut source; any other clipboard change
        // clears them.
        if (m_clipboard.IsCut && m_clipboard.SourceDocument == m_modelDocument)
            return;

        foreach (var item in Items.Where(item => item.IsCut).ToList())
            item.SetCut(false);
    }
    //-----------------------------------------------------------------------------

    /// <summary>
    /// Checks if the matches can be navigated.
    /// </summary>
    private bool CanNavigateMatches() => MatchCount > 0;

    /// <summary>
    /// Opens the find pane.
    /// </summary>
    private void OpenFind()
    {
        IsFindVisible = true;
        UpdateMatches();
    }

    /// <summary>
    /// Closes the find pane.
    /// </summary>
    private void CloseFind()
    {
        IsFindVisible = false;
        // Closing the pane clears the find text and every filter, which also refreshes the view
        // and the matches.
        FindText = string.Empty;
        FilterText = string.Empty;
        FilterColumnValue = string.Empty;
        SelectedFilterColumn = null;
    }
    
    // True when any filter input is non-empty.
    private bool IsFilterActive =>
        !string.IsNullOrEmpty(FilterText) ||
        (SelectedFilterColumn is not null && !string.IsNullOrEmpty(FilterColumnValue));

    /// <summary>
    /// The CollectionView hands over untyped objects; anything that is not a row is hidden.
    /// </summary>
    private bool FilterPredicate(object obj) => obj is StructuredDocumentItemVM item && PassesFilter(item);

    /// <summary>
    /// Called when collapse changes
    /// </summary>
    internal void OnItemCollapsedChanged()
    {
        // The filter hides rows under collapsed ancestors, so the view is refreshed before matches
        // are rebuilt.
        m_itemsView.Refresh();
        UpdateMatches();

        foreach (var anItem in Items)
        {
            anItem.RefreshHasChildren();
        }
    }

    /// <summary>
    /// True when any ancestor of <paramref name="item"/> (the nearest earlier item whose
    /// level is lower than its own) is collapsed.
    /// </summary>
    private bool HasCollapsedAncestor(StructuredDocumentItemVM item)
    {
        int idx = item.Index;
        if (idx <= 0)
            return false;

        var levels = Items.Select(anItem => anItem.Level).ToList();
        // Passes levels by index so the helper can walk back to each ancestor and test whether it
        // is collapsed.
        return ItemSubtree.HasCollapsedAncestor(levels, idx, i => Items[i].IsCollapsed);
    }

    /// <summary>
    /// Checks whether an item passes the current filter (string and/or column).
    /// </summary>
    private bool PassesFilter(StructuredDocumentItemVM item)
    {
        // Rows under a collapsed ancestor are hidden regardless of the text filters.
        if (HasCollapsedAncestor(item))
            return false;

        string? columnName = SelectedFilterColumn?.Name;
        // The column value is only used when a column is selected; with no column the column
        // criterion is off.
        string? columnValue = columnName is not null ? FilterColumnValue : null;
        return TabularItemFilter.Passes(item.AttributeSearchTexts, FilterText, item.GetColumnSearchText(columnName), columnValue);
    }

    /// <summary>
    /// Refreshes the view so the filter is applied.
    /// </summary>
    private void ApplyFilter()
    {
        m_itemsView.Refresh();
        UpdateMatches();
    }

    /// <summary>
    /// Changes to the next match.
    /// </summary>
    private void FindNext()
    {
        NavigateMatches(+1);
    }

    /// <summary>
    /// Changes to the previous match.
    /// </summary>
    private void FindPrevious()
    {
        NavigateMatches(-1);
    }

    /// <summary>
    /// Changes the current match.
    /// </summary>
    private void NavigateMatches(int offset)
    {
        if (m_matches.Count == 0)
            return;

        // Forward from the last match wraps to the first, and back from the first to the last.
        SetCurrentMatch(WrapMatchIndex(CurrentMatchIndex, offset, m_matches.Count));
    }

    /// <summary>
    /// Moves a match index by an offset, wrapping around the match count.
    /// </summary>
    internal static int WrapMatchIndex(int current, int offset, int count) =>
        ((current + offset) % count + count) % count;

    /// <summary>
    /// Counts non-overlapping occurrences of <paramref name="term"/> in <paramref name="text"/>,
    /// case-insensitively. Returns 0 when either input is empty.
    /// </summary>
    internal static int CountOccurrences(string? text, string? term)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(term))
            return 0;

        int count = 0;
        int start = 0;
        // The search restarts after the whole term, so "aa" in "aaaa" counts 2, not 3.
        while ((start = text.IndexOf(term, start, StringComparison.CurrentCultureIgnoreCase)) >= 0)
        {
            count++;
            start += term.Length;
        }
        return count;
    }

    private void SetCurrentMatch(int index)
    {
        // The index is set first; the highlight is then moved from the previous match to the new
        // one.
        CurrentMatchIndex = index;

        if (m_currentMatch is not null)
        {
            m_currentMatch.Item.IsCurrentFindMatch = false;
            m_currentMatch.Value.CurrentFindOccurrence = -1;
            m_currentMatch = null;
        }

        // An out-of-range index, such as -1, only clears the highlight and leaves the selection
        // unchanged.
        if (index >= 0 && index < m_matches.Count)
        {
            m_currentMatch = m_matches[index];
            m_currentMatch.Item.IsCurrentFindMatch = true;
            m_currentMatch.Value.CurrentFindOccurrence = m_currentMatch.Occurrence;
            m_container.Select(m_currentMatch.Item);
        }
    }

    /// <summary>
    /// Updates the collection of matching document items for the find pane.
    /// A match is emitted per occurrence (per attribute), so a value that
    /// contains the find term several times adds several matches.
    /// </summary>
    private void UpdateMatches()
    {
        // Old occurrence highlights are cleared before the list is dropped, or they would stay
        // drawn.
        foreach (var oldMatch in m_matches)
            oldMatch.Value.CurrentFindOccurrence = -1;

        m_matches.Clear();

        if (IsFindVisible && !string.IsNullOrEmpty(FindText))
        {
            foreach (var item in Items)
            {
                // Only rows passing the filter are searched, so navigation never lands on a hidden
                // row.
                if (!PassesFilter(item))
                    continue;

                foreach (var attribute in item.AttributeValues)
                {
                    int n = CountOccurrences(attribute.GetSearchText(), FindText);
                    for (int occurrence = 0; occurrence < n; occurrence++)
                        m_matches.Add(new FindMatch(item, attribute, occurrence));
                }
            }
        }

        MatchCount = m_matches.Count;
        (FindNextCommand as DelegateCommand)?.RaiseCanExecuteChanged();
        (FindPreviousCommand as DelegateCommand)?.RaiseCanExecuteChanged();
        // Every rebuild resets navigation to the first match, or to none when the list is empty.
        SetCurrentMatch(m_matches.Count > 0 ? 0 : -1);
    }

    /// <summary>
    /// Called when the items collection changes.
    /// </summary>
    private void OnItemsCollectionChangedEvent(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Any insertion, removal or move can shift both matches and outline numbers.
        UpdateMatches();
        RefreshOutlineNumbers();
    }

    /// <summary>
    /// Recomputes the displayed outline numbering of the rows.
    /// </summary>
    internal void RefreshOutlineNumbers()
    {
        var numbering = StructuredDocumentOutline.ComputeNumbers(m_modelDocument);
        foreach (var item in Items)
            item.SetOutlineNumber(numbering.TryGetValue(item.ModelDocumentItem, out var number) ? number : null);
    }

    /// <summary>
    /// Updates the matches when the find text changes.
    /// </summary>
    private void OnFindTextChanged()
    {
        UpdateMatches();
    }

    /// <summary>
    /// Refreshes the filter when the free-text filter changes.
    /// </summary>
    private void OnFilterTextChanged()
    {
        ApplyFilter();
    }

    /// <summary>
    /// Refreshes the filter when the dropdown column value changes.
    /// </summary>
    private void OnFilterColumnValueChanged()
    {
        ApplyFilter();
    }

    /// <summary>
    /// Refreshes the filter when the dropdown column changes.
    /// </summary>
    private void OnSelectedFilterColumnChanged()
    {
        ApplyFilter();
    }
    
    /// <summary>
    /// Adds a new relation between two documents items.
    /// </summary>
    private static void AddItemLink(IStructuredDocument sourceDocument, IStructuredDocumentItem sourceItemModel,
        Utilities.DotNet.UndoRedo.IUndoRedoActionManager sourceActionManager, IDocument targetDocument, IStructuredDocumentItem targetItemModel)
    {
        var isNewDocumentsRelation = false;
        // At most one document relation per target document is reused; a new one is created only
        // when none exists.
        var documentsRelation = sourceDocument.OutgoingDocumentsRelations.FirstOrDefault(dr => dr.TargetId.UniqueId == targetDocument.UniqueId);
        if (documentsRelation is null)
        {
            var defaultDocumentsRelationType = sourceDocument.Configuration.GetDefaultDocumentsRelationType();
            isNewDocumentsRelation = true;
            documentsRelation = sourceDocument.CreateDocumentsRelation(defaultDocumentsRelationType, targetDocument.ReferenceId);
        }
        else if (documentsRelation.ContainsElementsRelation(sourceItemModel, targetItemModel))
        {
            // An identical item link already exists, so nothing is added and no undo step is
            // recorded.
            return;
        }

        var defaultRelationType = sourceDocument.Configuration.GetDefaultElementsRelationType();
        var elementsRelation = sourceItemModel.CreateOutgoingRelation(defaultRelationType, documentsRelation,
            LocalId.Build(targetItemModel));
        sourceActionManager.RegisterAndDo(new AddOutgoingLinkAction(sourceItemModel, elementsRelation,
            isNewDocumentsRelation ? sourceDocument : null));
    }

    /// <summary>
    /// Checks if items can be linked with a relation.
    /// </summary>
    private bool CanLinkItems()
    {
        return IsEditingEnabled && GetSelectedItems().Count > 0 && ResolveLinkSource().HasValue;
    }

    /// <summary>
    /// Moves an item to the specified index.
    /// </summary>
    private void MoveItem(StructuredDocumentItemVM item, int index)
    {
        m_container.MoveItem(item, index);
    }

    /// <summary>
    /// Moves <paramref name="item"/> together with its entire sub-tree to
    /// <paramref name="targetIndex"/>. A sub-tree is contiguous, so it is moved
    /// as one block.
    /// </summary>
    private void MoveSubtree(StructuredDocumentItemVM item, int targetIndex)
    {
        var levels = Items.Select(i => i.Level).ToList();
        int sourceIndex = item.Index;
        if (sourceIndex < 0)
            return;
        int spanLength = ItemSubtree.SpanLength(levels, sourceIndex);
        // A drop inside the moved subtree is rejected, since a block cannot move into itself.
        if (targetIndex > sourceIndex && targetIndex < sourceIndex + spanLength)
            return;

        if (spanLength == 1)
        {
            m_container.MoveItem(item, targetIndex);
            return;
        }

        // The subtree is contiguous: the root followed by spanLength - 1 descendants.
        var subtree = Enumerable.Range(sourceIndex, spanLength).Select(i => Items[i]).ToList();
        m_container.MoveItems(subtree, targetIndex);
    }
    //-----------------------------------------------------------------------------

    /// <summary>
    /// Handles <see cref="IStructuredDocumentConfig.ItemTypes"/> changes.
    /// </summary>
    private void OnModelItemTypesCollectionChangedEvent(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems is not null)
        {
            foreach (IStructuredDocumentItemType newItemType in e.NewItems)
            {
                // New item types are observed as they arrive; removed ones are not unsubscribed
                // here, only at Dispose.
                ObserveModelItemType(newItemType);
            }
        }
        LoadColumns();
    }

    //-----------------------------------------------------------------------------

    /// <summary>
    /// Handles <see cref="IElementType.AttributeDefinitions"/> changes.
    /// </summary>
    private void OnModelAttributeDefinitionsCollectionChangedEvent(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems is not null)
        {
            foreach (IAttributeDefinition newDefinition in e.NewItems)
            {
                ObserveModelAttributeDefinition(newDefinition);
            }
        }
        LoadColumns();
    }

    //-----------------------------------------------------------------------------

    /// <summary>
    /// Handles changes to <see cref="IAttributeDefinition"/> <see cref="INotifyPropertyChangedEx.PropertyChangedEx"/> event.
    /// </summary>
    private void OnModelAttributeDefinitionNameChangedEvent(object? sender, Utilities.DotNet.Observables.IPropertyChangedExEventArgs e)
    {
        if (e.PropertyName == nameof(IAttributeDefinition.Name) && e is PropertyChangedExEventArgs<string> eventArgs)
        {
            // When the view setup cannot rename the column in place, all columns are rebuilt.
            if (!ViewSetup.ProcessAttributeNameChanged(eventArgs.OldValue, eventArgs.NewValue))
            {
                LoadColumns();
            }
        }
        else if (e.PropertyName == nameof(IAttributeDefinition.Description))
        {
            ViewSetup.RefreshAttributeDescriptions();
        }
    }

    //-----------------------------------------------------------------------------

    /// <summary>
    /// Sets up the observation on <see cref="IStructuredDocumentConfig.ItemTypes"/>.
    /// </summary>
    private void ObserveModelItemTypes(IStructuredDocumentConfig modelConfig)
    {
        modelConfig.ItemTypes.CollectionChanged += OnModelItemTypesCollectionChangedEvent;
        foreach (IStructuredDocumentItemType itemType in modelConfig.ItemTypes)
        {
            ObserveModelItemType(itemType);
        }
    }

    //-----------------------------------------------------------------------------

    /// <summary>
    /// Stop observing on <see cref="IStructuredDocumentConfig.ItemTypes"/>.
    /// </summary>
    private void UnobserveModelItemTypes(IStructuredDocumentConfig modelConfig)
    {
        modelConfig.ItemTypes.CollectionChanged -= OnModelItemTypesCollectionChangedEvent;
        foreach (IStructuredDocumentItemType itemType in modelConfig.ItemTypes)
        {
            UnobserveModelItemType(itemType);
        }
    }

    //-----------------------------------------------------------------------------

    /// <summary>
    /// Sets up the observation on <see cref="IStructuredDocumentItemType"/>.
    /// </summary>
    private void ObserveModelItemType(IStructuredDocumentItemType modelItemType)
    {
        modelItemType.AttributeDefinitions.CollectionChanged += OnModelAttributeDefinitionsCollectionChangedEvent;
        foreach (IAttributeDefinition definition in modelItemType.AttributeDefinitions)
        {
            ObserveModelAttributeDefinition(definition);
        }
    }

    //-----------------------------------------------------------------------------

    /// <summary>
    /// Stop observing on <see cref="IStructuredDocumentItemType"/>.
    /// </summary>
    private void UnobserveModelItemType(IStructuredDocumentItemType modelItemType)
    {
        modelItemType.AttributeDefinitions.CollectionChanged -= OnModelAttributeDefinitionsCollectionChangedEvent;
        foreach (IAttributeDefinition definition in modelItemType.AttributeDefinitions)
        {
            UnobserveModelAttributeDefinition(definition);
        }
    }

    //-----------------------------------------------------------------------------

    /// <summary>
    /// Sets up the observation on <see cref="IAttributeDefinition"/>.
    /// </summary>
    private void ObserveModelAttributeDefinition(IAttributeDefinition modelAttributeDefinition)
    {
        modelAttributeDefinition.PropertyChangedEx += OnModelAttributeDefinitionNameChangedEvent;
    }

    //-----------------------------------------------------------------------------

    /// <summary>
    /// Stops observing on <see cref="IAttributeDefinition"/>.
    /// </summary>
    private void UnobserveModelAttributeDefinition(IAttributeDefinition modelAttributeDefinition)
    {
        modelAttributeDefinition.PropertyChangedEx -= OnModelAttributeDefinitionNameChangedEvent;
    }

    //-----------------------------------------------------------------------------

    /// <summary>
    /// The document item column's attribute value
    /// </summary>
    private static object? GetCellDataContextSelector(object item, IGridViewColumnInfo columnInfo)
    {
        StructuredDocumentItemVM documentItem = (StructuredDocumentItemVM) item;
        // The cell context is the item's value for the column name; the item is always a row here.
        return documentItem[columnInfo.Name];
    }

    /// <summary>
    /// Provide a column's attribute value to the grid
    /// </summary>
    public static GridViewCellDataContextSelector CellDataContextSelector => new GridViewCellDataContextSelector(GetCellDataContextSelector);

    //-----------------------------------------------------------------------------

    /// <summary>
    /// Invokes when a container property has been changed.
    /// </summary>
    private void OnContainerPropertyChangedEvent(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(m_container.HighestIssueSeverity))
        {
            OnPropertyChanged(nameof(HighestIssueSeverity));
        }
        else if (e.PropertyName == nameof(m_container.SelectedItem))
        {
            OnPropertyChanged(nameof(SelectedItem));
            (CopyItemsCommand as DelegateCommand)?.RaiseCanExecuteChanged();
            (CutItemsCommand as DelegateCommand)?.RaiseCanExecuteChanged();
            (PasteItemsCommand as DelegateCommand)?.RaiseCanExecuteChanged();
            (LinkItemsCommand as DelegateCommand)?.RaiseCanExecuteChanged();
        }
    }

    private IEnumerable<IAttributesExportConfiguration> GetExportAttributesConfiguration()
    {
        return ViewSetup.VisibleAttributes
            .Select(g => new AttributesExportConfiguration(g.Name, g.ActualWidth * 0.75, AttributeDatatype(g.Name)));
    }

    private void ChangeSelectedLevels(int delta)
    {
        var levels = Items.Select(i => i.Level).ToList();
        var selectedIndices = Items.Select((item, index) => (item, index))
            .Where(x => x.item.IsSelected).Select(x => x.index).ToList();

        // Change level only for roots; descendants keep their relative depth.
        var roots = selectedIndices.Where(index =>
            !selectedIndices.Any(other => other != index && index > other && index < other + ItemSubtree.SpanLength(levels, other))).ToList();

        var changes = new List<(StructuredDocumentItemVM, int)>();
        foreach (var index in roots)
        {
            int newLevel = levels[index] + delta;
            // Increasing is capped by MaxAllowedLevel; decreasing has no bound here and relies on
            // Relevel.
            if (delta > 0)
                newLevel = Math.Min(newLevel, ItemSubtree.MaxAllowedLevel(levels, index));

            int span = ItemSubtree.SpanLength(levels, index);
            var oldSpanSlice = levels.GetRange(index, span);
            // Relevel shifts the whole span so descendants keep their depth relative to the new
            // root level.
            var newSpanSlice = ItemSubtree.Relevel(oldSpanSlice, newLevel);

            for (int i = 0; i < span; i++)
            {
                if (newSpanSlice[i] != oldSpanSlice[i])
                    changes.Add((Items[index + i], newSpanSlice[i]));
            }
        }

        // All changes go into one undoable action; a no-op change records nothing.
        if (changes.Count > 0)
            ActionManager.RegisterAndDo(new ChangeDocumentItemLevelsAction(changes));
    }

    private void EditLevelStyles()
    {
        // Rows are restyled only when the dialog reports that the styles were accepted.
        if (ServiceProvider.GetGlobalService<ILevelStylesDialogCreator>().ShowDialog(m_modelDocument.Configuration))
        {
            foreach (var item in Items)
            {
                item.RefreshLevelStyling();
            }
        }
    }

    /// <summary>
    /// Invokes the API when Feature Manager raises FeatureUpdated
    /// </summary>
    private void OnFeatureUpdatedEvent(string feature)
    {
        if (feature != nameof(IFeatureManager.IsHierarchicalLevelsEnabled))
            return;

        OnPropertyChanged(nameof(IsLevelFeatureEnabled));

        // Re-style every row so the level colours toggle with the feature.
        foreach (var item in Items)
        {
            item.RefreshLevelStyling();
        }
    }
}
