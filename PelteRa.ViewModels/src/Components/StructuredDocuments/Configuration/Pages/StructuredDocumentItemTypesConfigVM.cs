/*
 * Item types tab of a structured document's configuration. It builds one child view model for each
 * configured item type, in configuration order, keeps a selection, and provides add and remove
 * commands. Both commands register undoable actions whose Do and Undo call AddItemTypeVM and
 * RemoveItemTypeVM, which update the document configuration and the observable list together.
 * Every add, every remove and every child rename runs RefreshItemTypeNames. That method validates
 * all names again, so a duplicate error clears on both types once one of them is renamed, and it
 * refreshes the remove tooltip and the command's can-execute state. Severity changes in a child
 * are passed on as this tab's severity.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Components.StructuredDocuments.Items;
using PelteRa.Models.Issues;
using PelteRa.ViewModels.Common.EditionContexts;
using PelteRa.ViewModels.Components.StructuredDocuments.Configuration.Actions;
using PelteRa.ViewModels.Utils;
using Utilities.DotNet;
using Utilities.DotNet.Collections.Observables;
using Utilities.DotNet.Observables;
using Utilities.DotNet.UndoRedo;
using Utilities.DotNet.WPF.Commands;

namespace PelteRa.ViewModels.Components.StructuredDocuments.Configuration.Pages;

/// <summary>
/// Configuration list of a <see cref="IStructuredDocument"/>'s item types. Adds and removes
/// item types through the undoable <see cref="AddItemTypeAction"/> /
/// <see cref="RemoveItemTypeAction"/>; a document always keeps at least one item type,
/// so removal is blocked while only one remains.
/// </summary>
public class StructuredDocumentItemTypesConfigVM : StructuredDocumentConfigTabVM, IEditionContextContainer
{
    private readonly IStructuredDocument m_document;

    /// <summary>
    /// The tab owns these children: it subscribes to their changes and disposes them together with
    /// itself.
    /// </summary>
    private readonly ObservableCollection<StructuredDocumentItemTypeConfigVM> m_itemTypes
        = new ObservableCollection<StructuredDocumentItemTypeConfigVM>();

    private StructuredDocumentItemTypeConfigVM m_selectedItemType;

    /// <summary>
    /// Base name for new item types; SuggestUniqueName derives a new type's name from it and the
    /// current names.
    /// </summary>
    private const string DEFAULT_NEW_TYPE_NAME = "New Type";

    public override string TabName => "Item Types";

    public IObservableReadOnlyCollection<StructuredDocumentItemTypeConfigVM> ItemTypes => m_itemTypes;

    public StructuredDocumentItemTypeConfigVM SelectedItemType
    {
        get => m_selectedItemType;
        set
        {
            if (Equals(m_selectedItemType, value))
                return;

            m_selectedItemType = value;
            OnPropertyChanged(nameof(RemoveItemTypeToolTip));
            OnSelectedItemTypeChanged();
            OnPropertyChanged(nameof(SelectedItemType));
        }
    }

    public IDelegateCommand AddItemTypeCommand { get; }

    public IDelegateCommand RemoveItemTypeCommand { get; }

    /// <summary>
    /// Shows why removal is blocked, or the plain label; for example, with a single type named
    /// "Task", it reads "Cannot remove 'Task': a document needs at least one item type."
    /// </summary>
    public string RemoveItemTypeToolTip =>
        SelectedItemType != null
            ? RemovalBlockReason(SelectedItemType.Name, m_itemTypes.Count, ItemsUsing(SelectedItemType))
                ?? "Remove Item Type"
            : "Remove Item Type";

    public override EIssueSeverity? HighestIssueSeverity => m_itemTypes.HighestIssueSeverity();

    public override void OnActivate()
    {
        SelectedItemType?.OnActivate();
    }

    /// <summary>
    /// Selects the child when it is an item type, then asks the parent to bring this tab into view.
    /// </summary>
    public void BringIntoView(IEditionContext child)
    {
        if (child is StructuredDocumentItemTypeConfigVM itemType)
            SelectedItemType = itemType;

        ParentEditionContext.BringIntoView(this);
    }

    public override void OnParentEditionContextUpdated()
    {
        base.OnParentEditionContextUpdated();

        foreach (var itemType in m_itemTypes)
            itemType.OnParentEditionContextUpdated();
    }

    internal static StructuredDocumentItemTypesConfigVM Create(IStructuredDocument document, IEditionContextContainer parentEditionContext)
    {
        return new StructuredDocumentItemTypesConfigVM(document)
        {
            ParentEditionContext = parentEditionContext
        };
    }

    /// <summary>
    /// Handlers are detached whether or not the call is an explicit dispose, but the children are
    /// disposed only on an explicit dispose.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        foreach (var itemType in m_itemTypes)
            itemType.PropertyChanged -= OnItemTypePropertyChangedEvent;

        if (disposing)
        {
            m_itemTypes.DisposeAll();
            m_itemTypes.Dispose();
        }

        base.Dispose(disposing);
    }

    private StructuredDocumentItemTypesConfigVM(IStructuredDocument document)
    {
        m_document = document;
        AddItemTypeCommand = new DelegateCommand(OnAddItemType, () => IsEditingEnabled);
        // The command is enabled only when editing is enabled, an item type is selected and
        // RemovalBlockReason returns null; the selection and name refresh paths raise its
        // can-execute change.
        RemoveItemTypeCommand = new DelegateCommand(
            OnRemoveItemType,
            () => IsEditingEnabled
                  && SelectedItemType != null
                  && RemovalBlockReason(SelectedItemType.Name, m_itemTypes.Count,
                         ItemsUsing(SelectedItemType)) == null);

        // Each child gets this tab as its parent, but this tab's own ParentEditionContext is set
        // only after the constructor returns.
        foreach (var itemType in document.Configuration.ItemTypes)
            AddItemType(StructuredDocumentItemTypeConfigVM.Create(itemType, document, this));

        // Selects the first item type, or nothing when the configuration has none.
        SelectedItemType = m_itemTypes.FirstOrDefault();
    }

    /// <summary>
    /// Rule of the removal command: a document keeps at least one item type,
    /// and item types still used by items cannot be removed.
    /// </summary>
    internal static string RemovalBlockReason(string name, int typeCount, int itemsUsing)
    {
        // The count check comes first: with a single type used by 3 items, the one-type message is
        // returned. With 3 types and 2 items using the selected one, the message names 2 items.
        // With 2 types and no items using it, null means removal is allowed.
        if (typeCount <= 1)
            return $"Cannot remove '{name}': a document needs at least one item type.";
        if (itemsUsing > 0)
            return $"Cannot remove '{name}': {itemsUsing} item(s) use it. Change their type first.";

        return null;
    }

    internal void AddItemTypeVM(StructuredDocumentItemTypeConfigVM itemType)
    {
        // The model is added to the configuration before the list, and the added type becomes the
        // selection; this path runs for a new add, a redo of an add and an undo of a remove, and
        // the view model is always appended at the end of the list.
        m_document.Configuration.AddItemType(itemType.Model);
        AddItemType(itemType);
        SelectedItemType = itemType;
        RefreshItemTypeNames();
    }

    internal void RemoveItemTypeVM(StructuredDocumentItemTypeConfigVM itemType)
    {
        // The handler is detached first, so a removed child kept alive by the undo history no
        // longer notifies this tab.
        itemType.PropertyChanged -= OnItemTypePropertyChangedEvent;
        m_itemTypes.Remove(itemType);
        m_document.Configuration.RemoveItemType(itemType.Model);

        // When the removed type was selected, the selection moves to the first remaining type.
        if (ReferenceEquals(SelectedItemType, itemType))
            SelectedItemType = m_itemTypes.FirstOrDefault();

        RefreshItemTypeNames();
    }

    internal IEnumerable<string> OtherItemTypeNames(StructuredDocumentItemTypeConfigVM itemType)
    {
        // Returns the live view-model names, including invalid ones, so duplicates are found
        // before they reach the model.
        return m_itemTypes.Where(t => !ReferenceEquals(t, itemType)).Select(t => t.Name);
    }

    private void AddItemType(StructuredDocumentItemTypeConfigVM itemType)
    {
        m_itemTypes.Add(itemType);
        // The subscription made here is undone in RemoveItemTypeVM and in Dispose.
        itemType.PropertyChanged += OnItemTypePropertyChangedEvent;
    }

    private void OnItemTypePropertyChangedEvent(object sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(HighestIssueSeverity):
                OnPropertyChanged(nameof(HighestIssueSeverity));
                break;
            // A rename can create or clear a duplicate, so every sibling's name is validated
            // again, not only the renamed one.
            case nameof(StructuredDocumentItemTypeConfigVM.Name):
                RefreshItemTypeNames();
                break;
        }
    }

    private int ItemsUsing(StructuredDocumentItemTypeConfigVM itemType)
    {
        // Counts the items whose type is this view model's model, compared by reference.
        return m_document.Items.Count(item => ReferenceEquals(item.Type, itemType.Model));
    }

    private void RefreshItemTypeNames()
    {
        // Each child compares its name against all the others, so a pair of duplicates is flagged
        // or cleared on both sides in the same pass.
        foreach (var itemType in m_itemTypes)
            itemType.ValidateName();

        OnPropertyChanged(nameof(RemoveItemTypeToolTip));
        RemoveItemTypeCommand?.RaiseCanExecuteChanged();
    }

    private void OnAddItemType()
    {
        // The model is created with a unique suggested name and no description, but the view model
        // joins the list only when the action's Do calls AddItemTypeVM.
        var vm = StructuredDocumentItemTypeConfigVM.Create(m_document.Configuration
                .CreateItemType(
                    NameHelper.SuggestUniqueName(DEFAULT_NEW_TYPE_NAME,
                        m_itemTypes.Select(t => t.Name)),
                    null),
            m_document, this);

        ActionManager.RegisterAndDo(new AddItemTypeAction(vm, this));
    }

    private void OnRemoveItemType()
    {
        var itemType = SelectedItemType;
        // The same rule as the command's can-execute is checked again, so an invocation that
        // bypasses can-execute changes nothing.
        if (itemType == null || RemovalBlockReason(itemType.Name, m_itemTypes.Count,
                ItemsUsing(itemType)) != null)
            return;

        ActionManager.RegisterAndDo(new RemoveItemTypeAction(itemType, this));
    }

    private void OnSelectedItemTypeChanged()
    {
        OnPropertyChanged(nameof(RemoveItemTypeToolTip));
        RemoveItemTypeCommand?.RaiseCanExecuteChanged();
    }
}
