using System;
using System.Collections.Generic;
using System.Linq;

using PelteRa.Models.Common.Identification;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Components.StructuredDocuments.Items;
using PelteRa.Models.Issues;
using PelteRa.ViewModels.Common.EditionContexts;
using PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.Actions;

using Utilities.DotNet;
using Utilities.DotNet.Collections;
using Utilities.DotNet.Collections.Observables;
using Utilities.DotNet.UndoRedo;

namespace PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor;

/// <summary>View model representing a container of structured document items.</summary>
public class StructuredDocumentItemContainerVM : NestedEditionContext, IEditionContextContainer
{
    /// <summary>
    /// Kept in the same order as the model container's items; the Do methods change both with the
    /// same index.
    /// </summary>
    private readonly ObservableList<StructuredDocumentItemVM> m_items = [];

    private readonly IStructuredDocumentItemContainer m_modelContainer;

    /// <summary>Initializes a new instance of the <see cref="StructuredDocumentItemContainerVM"/> class.</summary>
    /// <param name="model">The structured document item container model.</param>
    private StructuredDocumentItemContainerVM(IStructuredDocumentItemContainer model)
    {
        m_modelContainer = model;

        // Items load in the constructor, so each one is created and subscribed before the
        // container is handed out.
        LoadItems();
    }

    /// <summary>Gets this structured document item container's items.</summary>
    public IObservableReadOnlyList<StructuredDocumentItemVM> Items => m_items;

    /// <summary>Gets this structured document item container's parent.</summary>
    public StructuredDocumentItemContainerVM Parent { get; }

    /// <inheritdoc cref="StructuredDocumentTabularEditorVM.SelectedItem" />
    public StructuredDocumentItemVM SelectedItem => m_items.FirstOrDefault(static item => item.IsSelected);

    /// <inheritdoc />
    public override EIssueSeverity? HighestIssueSeverity => EditionContextHelper.HighestIssueSeverity(m_items);

    /// <inheritdoc />
    public void BringIntoView(IEditionContext child)
    {
        // Every item is cleared before the child is set, so the container is left with a single
        // selected item.
        foreach (var item in Items)
            item.IsSelected = false;

        ((StructuredDocumentItemVM)child).IsSelected = true;

        // Passes the request up the chain, so the tabular editor can show this container after the
        // item is selected.
        ParentEditionContext.BringIntoView(this);
    }

    /// <summary>Creates a new structured document item container view model belonging to the given editor.</summary>
    /// <param name="model">The structured document item container model.</param>
    /// <param name="editor">The tabular editor the container belongs to.</param>
    internal static StructuredDocumentItemContainerVM Create(IStructuredDocumentItemContainer model, StructuredDocumentTabularEditorVM editor)
    {
        return new StructuredDocumentItemContainerVM(model) { ParentEditionContext = editor };
    }

    /// <inheritdoc />
    public override void OnParentEditionContextUpdated()
    {
        base.OnParentEditionContextUpdated();

        // Each item is told of the new parent context; without this, items would keep the context
        // they had before.
        foreach (var item in m_items)
            item.OnParentEditionContextUpdated();
    }

    /// <summary>Selects the structured document item given as the parameter amongst this structured document item container's items.</summary>
    /// <param name="selectedItem">The item to select.</param>
    internal void Select(StructuredDocumentItemVM selectedItem)
    {
        foreach (var item in Items)
            item.IsSelected = item == selectedItem;
    }

    /// <summary>Creates a new structured document item and inserts it at the end of this structured document item container's items.</summary>
    internal void CreateNewItem()
    {
        CreateNewItem(Items.Count);
    }

    /// <summary>Creates a new structured document item and inserts it after the one given as the parameter.</summary>
    /// <param name="item">The item after which to create the new one.</param>
    internal void CreateNewItemAfter(StructuredDocumentItemVM item)
    {
        CreateNewItem(item, 1);
    }

    /// <summary>Creates a new structured document item and inserts it before the one given as the parameter.</summary>
    /// <param name="item">The item before which to create the new one.</param>
    internal void CreateNewItemBefore(StructuredDocumentItemVM item)
    {
        CreateNewItem(item, 0);
    }

    /// <summary>
    /// Duplicates the structured document item given as the parameter and inserts the duplicate immediately after the original,
    /// as an undoable action.
    /// <para>
    /// Automatic identifiers are assigned to the duplicate within the document.
    /// </para>
    /// </summary>
    /// <param name="item">The structured document item to duplicate.</param>
    internal void DuplicateItem(StructuredDocumentItemVM item)
    {
        // IndexOf runs before duplication, so the duplicate goes directly after the original: an
        // item at index 2 gives a duplicate at 3.
        int index = Items.IndexOf(item);
        StructuredDocumentItemVM duplicate = StructuredDocumentItemVM.Duplicate(item);
        // Existing identifiers are kept and only missing ones are assigned, checked against the
        // whole document.
        StructuredDocumentAutoId.AssignAutoIds(duplicate.ModelDocumentItem, m_modelContainer.Document, overwrite: false, pendingItems: null);
        InsertItem(duplicate, index + 1, "Duplicate document item");
    }

    /// <summary>Propagates an item's collapsed state change to the enclosing tabular editor, if any.</summary>
    internal void OnItemCollapsedChanged()
    {
        (ParentEditionContext as StructuredDocumentTabularEditorVM)?.OnItemCollapsedChanged();
    }

    /// <summary>Moves the structured document item given as the first parameter at the index given as the second one.</summary>
    /// <param name="item">The item to move.</param>
    /// <param name="index">The move index.</param>
    internal void MoveItem(StructuredDocumentItemVM item, int index)
    {
        // Registered with the action manager so the move can be undone; the move itself happens in
        // DoMoveItem.
        ActionManager.RegisterAndDo(new MoveDocumentItemAction(item, this, index));
    }

    /// <summary>Moves the structured document items given as the first parameter at the index given as the second one.</summary>
    /// <param name="items">The items to move.</param>
    /// <param name="index">The move index.</param>
    internal void MoveItems(IReadOnlyList<StructuredDocumentItemVM> items, int index)
    {
        ActionManager.RegisterAndDo(new MoveDocumentItemsAction(items, this, index));
    }

    /// <summary>
    /// Pastes duplicates of the structured document items given as the first parameter at the index given as the second one, within this container.
    /// <para>
    /// Automatic identifiers are assigned to each pasted item, taking the previously pasted ones into account.
    /// </para>
    /// <para>
    /// The pasting operation is undoable.
    /// </para>
    /// </summary>
    /// <param name="sourceItems">The items to paste.</param>
    /// <param name="index">The pasting index.</param>
    internal void PasteItems(IReadOnlyList<IStructuredDocumentItem> sourceItems, int index)
    {
        var document = m_modelContainer.Document;
        List<IStructuredDocumentItem> assignedModels = [];
        List<StructuredDocumentItemVM> items = [];

        // Each source is duplicated, so the pasted items never share models with the originals.
        foreach (var source in sourceItems)
        {
            var duplicate = source.Duplicate();
            // Earlier duplicates in this paste are passed as siblings; without this, two pasted
            // items could receive the same automatic identifier.
            StructuredDocumentAutoId.AssignAutoIds(duplicate, document, overwrite: false, pendingItems: assignedModels);

            assignedModels.Add(duplicate);

            // Created with no parent; Parent is set when the paste action inserts the items.
            var item = StructuredDocumentItemVM.Create(duplicate, null);
            // Subscribed here, before the action runs, in the same way InsertItem does.
            item.PropertyChanged += OnItemPropertyChangedEvent;
            items.Add(item);
        }

        ActionManager.RegisterAndDo(new PasteDocumentItemsAction(items, this, index, "Paste document items"));
    }

    /// <summary>Performs the removal of a structured document item. Only to be called from within <see cref="RemoveDocumentItemAction"/>'s <see cref="IUndoRedoAction.ActionInvoked"/>.</summary>
    /// <param name="item">The structured document item to remove.</param>
    internal void DoRemoveItem(StructuredDocumentItemVM item)
    {
        // Parent is cleared before removal, so the removed item no longer points to this
        // container.
        item.Parent = null;

        _ = m_items.Remove(item);
        m_modelContainer.RemoveItem(item.ModelDocumentItem);

        // Unsubscribing means a removed item no longer changes this container's severity or
        // selection.
        item.PropertyChanged -= OnItemPropertyChangedEvent;
    }

    /// <summary>Performs the insertion of a structured document item. Only to be called from within <see cref="InsertDocumentItemAction"/>'s <see cref="IUndoRedoAction.ActionInvoked"/>.</summary>
    /// <param name="item">The structured document item to insert.</param>
    /// <param name="index">The index at which to insert the new structured document item.</param>
    internal void DoInsertItem(StructuredDocumentItemVM item, int index)
    {
        // The view list and the model are given the same index, so their orders stay matched.
        m_items.Insert(index, item);
        item.Parent = this;
        m_modelContainer.InsertItem(index, item.ModelDocumentItem);

        item.PropertyChanged += OnItemPropertyChangedEvent;

        // The inserted item becomes the only selected one.
        Select(item);
    }

    /// <summary>Performs the movement of a structured document item. Only to be called from within <see cref="MoveDocumentItemAction"/>'s <see cref="IUndoRedoAction.ActionInvoked"/>.</summary>
    /// <param name="item">The structured document to move.</param>
    /// <param name="index">The index at which to move the structured document item.</param>
    internal void DoMoveItem(StructuredDocumentItemVM item, int index)
    {
        // The view list is moved first, then the model, to the same target index.
        m_items.Move(item, index);

        m_modelContainer.MoveItem(index, item.ModelDocumentItem);

        Select(item);
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        // Handlers are removed even when disposing is false; items are disposed only on explicit
        // disposal.
        foreach (var item in m_items)
            item.PropertyChanged -= OnItemPropertyChangedEvent;

        if (disposing)
        {
            m_items.DisposeAll();
            m_items.Dispose();
        }

        base.Dispose(disposing);
    }

    private void LoadItems()
    {
        foreach (var model in m_modelContainer.Items)
            AddItem(StructuredDocumentItemVM.Create(model, this));
    }

    private void AddItem(StructuredDocumentItemVM item)
    {
        m_items.Add(item);

        item.PropertyChanged += OnItemPropertyChangedEvent;
    }

    private void CreateNewItem(StructuredDocumentItemVM relativeItem, int offset)
    {
        // If relativeItem is not in this container, IndexOf gives -1, and with offset 1 the new
        // item goes to index 0.
        var index = Items.IndexOf(relativeItem);
        index += offset;

        CreateNewItem(index);
    }

    private void CreateNewItem(int index)
    {
        // New items always use the first configured item type; if the configuration has no item
        // types, First throws.
        var item = StructuredDocumentItemVM.Create(m_modelContainer.Document.Configuration.ItemTypes.First(), m_modelContainer.Document);

        InsertItem(item, index, "Add document item");
    }

    private void InsertItem(StructuredDocumentItemVM item, int index, string actionDescription)
    {
        // Subscribed before the insert action runs; DoInsertItem subscribes as well.
        item.PropertyChanged += OnItemPropertyChangedEvent;

        ActionManager.RegisterAndDo(new InsertDocumentItemAction(item, this, index, actionDescription));
    }

    private void OnItemPropertyChangedEvent(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A severity change returns early, so it is never also treated as a selection change.
        if (e.PropertyName == nameof(HighestIssueSeverity))
        {
            OnPropertyChanged(nameof(HighestIssueSeverity));
            return;
        }

        if (e.PropertyName == nameof(StructuredDocumentItemVM.IsSelected))
            OnPropertyChanged(nameof(SelectedItem));
    }
}
