using GongSolutions.Wpf.DragDrop;
using PelteRa.Export;
using PelteRa.Export.Excel.StructuredDocuments;
using PelteRa.Export.Pdf.StructuredDocuments;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.Models.Common.Documents;
using PelteRa.Models.Common.Elements;
using PelteRa.Models.Common.Identification;
using PelteRa.Models.Common.Naming;
using PelteRa.Models.Common.Relationships;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Components.StructuredDocuments.Items;
using PelteRa.Models.Components.StructuredDocuments.Views;
using PelteRa.Models.Issues;
using PelteRa.Models.Projects;
using PelteRa.Services.Configuration;
using PelteRa.Services.FeatureManagement;
using PelteRa.ViewModels.Common.EditionContexts;
using PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.Actions;
using PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.AttributeValues;
using PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.Relations.Actions;
using PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.Views;
using PelteRa.ViewModels.Export;
using PelteRa.ViewModels.Services.Clipboard;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Utilities.DotNet.Collections.Observables;
using Utilities.DotNet.Observables;
using Utilities.DotNet.Services;
using Utilities.DotNet.UndoRedo;
using Utilities.DotNet.WPF.AttachedProperties;
using Utilities.DotNet.WPF.Commands;
using GridViewCellDataContextSelector = Utilities.DotNet.WPF.AttachedProperties.GridViewCellDataContextSelector;

namespace PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor;

/// <summary>
/// View model for tabular structured document editor.
/// </summary>
public sealed partial class StructuredDocumentTabularEditorVM : NestedEditionContext, StructuredDocumentVM.ISubView, IDropTarget
{
    /// <summary>
    /// One find hit: the row, the attribute value holding it, and which occurrence (0-based) within
    /// that value's search text.
    /// </summary>
    private sealed record FindMatch(StructuredDocumentItemVM Item, AttributeValueVM Value, int Occurrence);

    //-----------------------------------------------------------------------------

    /// <summary>
    /// The model document.
    /// </summary>
    private readonly IStructuredDocument m_modelDocument;

    /// <summary>
    /// The document item container.
    /// </summary>
    private readonly StructuredDocumentItemContainerVM m_container;

    /// <summary>
    /// The document item clipboard.
    /// </summary>
    private readonly IDocumentItemClipboard m_clipboard;

    /// <summary>
    /// The feature manager.
    /// </summary>
    private readonly IFeatureManager m_featureManager;

    /// <summary>
    /// Initializes a new instance of the <see cref="StructuredDocumentTabularEditorVM"/> class.
    /// </summary>
    /// <param name="modelDocument">The model document.</param>
    /// <param name="userSettings">The user settings.</param>
    private StructuredDocumentTabularEditorVM(IStructuredDocument modelDocument, PelteRa.Models.UserSettings.Components.StructuredDocuments.IStructuredDocumentUserSettings? userSettings)
    {
        // Assigned first because the container, view setup and observers below all read the model
        // document through this field.
        m_modelDocument = modelDocument;

        // Construct commands
        AddItemCommand = new DelegateCommand(AddItem);
        ShowConfigurationCommand = new DelegateCommand(() => ((StructuredDocumentVM?)ParentEditionContext)?.ShowConfiguration());
        CopyItemsCommand = new DelegateCommand(CopyItems, CanCopyItems);
        CutItemsCommand = new DelegateCommand(CutItems, CanCutItems);
        PasteItemsCommand = new DelegateCommand(PasteItems, CanPasteItems);
        LinkItemsCommand = new DelegateCommand(LinkItems, CanLinkItems);
        FindNextCommand = new DelegateCommand(FindNext, CanNavigateMatches);
        FindPreviousCommand = new DelegateCommand(FindPrevious, CanNavigateMatches);
        OpenFindCommand = new DelegateCommand(OpenFind);
        CloseFindCommand = new DelegateCommand(CloseFind);
        DecreaseLevelCommand = new DelegateCommand(() => ChangeSelectedLevels(-1),
            () => IsEditingEnabled && GetSelectedItems().Count > 0);
        IncreaseLevelCommand = new DelegateCommand(() => ChangeSelectedLevels(1),
            () => IsEditingEnabled && GetSelectedItems().Count > 0);
        EditLevelStylesCommand = new DelegateCommand(EditLevelStyles);

        // Subscribed before anything else reads the feature flags, so a change arriving during
        // construction still restyles rows; Dispose removes the handler.
        m_featureManager = ServiceProvider.GetGlobalService<IFeatureManager>();
        m_featureManager.FeatureUpdated += OnFeatureUpdatedEvent;

        // The initial columns are every distinct attribute name across all item types; LoadColumns
        // repeats this query whenever the types or definitions change.
        ViewSetup = new StructuredDocumentTabularViewSetup(
            modelDocument.Configuration,
            this,
            m_modelDocument.Configuration.ItemTypes
                .SelectMany(it => it.AttributeDefinitions).Select(ad => ad.Name).Distinct(),
            userSettings);

        // The container must exist before the view and outline numbers, which both read its items.
        m_container = StructuredDocumentItemContainerVM.Create(m_modelDocument, this);
        m_container.PropertyChanged += OnContainerPropertyChangedEvent;
        m_container.Items.CollectionChanged += OnItemsCollectionChangedEvent;

        // The default view is shared by every binding to the same collection, so this filter
        // applies to any other control bound to Items as well.
        m_itemsView = CollectionViewSource.GetDefaultView(m_container.Items);
        m_itemsView.Filter = FilterPredicate;

        // Numbers are computed once here; afterwards only collection changes trigger a recompute.
        RefreshOutlineNumbers();

        m_clipboard = ServiceProvider.GetGlobalService<IDocumentItemClipboard>();
        m_clipboard.Changed += OnClipboardChangedEvent;

        // Hooks item types, their attribute definitions and each definition's property changes;
        // Dispose undoes all three levels.
        ObserveModelItemTypes(modelDocument.Configuration);
    }

    //-----------------------------------------------------------------------------

    /// <summary>
    /// Gets the document items.
    /// </summary>
    public IObservableReadOnlyList<StructuredDocumentItemVM> Items => m_container.Items;

    /// <summary>
    /// Gets the view setup.
    /// </summary>
    public StructuredDocumentTabularViewSetup ViewSetup { get; }

    /// <summary>
    /// Gets the selected document items.
    /// </summary>
    public StructuredDocumentItemVM? SelectedItem => m_container.SelectedItem;
    

    /// <summary>
    /// Gets the add item command.
    /// </summary>
    public ICommand AddItemCommand { get; }
    

    /// <summary>
    /// Gets the show configuration command.
    /// </summary>
    public ICommand ShowConfigurationCommand { get; }

    /// <summary>
    /// Gets the copy items command.
    /// </summary>
    public ICommand CopyItemsCommand { get; }

    /// <summary>
    /// Gets the cut items command.
    /// </summary>
    public ICommand CutItemsCommand { get; }

    /// <summary>
    /// Gets the paste items command.
    /// </summary>
    public ICommand PasteItemsCommand { get; }

    /// <summary>
    /// Gets the link items command.
    /// </summary>
    public ICommand LinkItemsCommand { get; }
    
    /// <summary>
    /// Gets whether the hierarchical levels feature (individual per-item level styling) is enabled.
    /// </summary>
    public bool IsLevelFeatureEnabled => m_featureManager?.IsHierarchicalLevelsEnabled ?? false;

    /// <summary>
    /// Gets the decrease-level button command.
    /// </summary>
    public ICommand DecreaseLevelCommand { get; }

    /// <summary>
    /// Gets the increase-level button command.
    /// </summary>
    public ICommand IncreaseLevelCommand { get; }

    /// <summary>
    /// Gets the command to open the level style editor.
    /// </summary>
    public ICommand EditLevelStylesCommand { get; }

    /// <summary>
    /// Gets the highest issue severity of the document items.
    /// </summary>
    public override EIssueSeverity? HighestIssueSeverity => m_container.HighestIssueSeverity;

    //-----------------------------------------------------------------------------

    /// <summary>
    /// Gets or sets whether the find pane is visible.
    /// </summary>
    public bool IsFindVisible
    {
        get => m_isFindVisible;
        set
        {
            if (m_isFindVisible == value)
                return;

            m_isFindVisible = value;
            OnPropertyChanged(nameof(IsFindVisible));
        }
    }

    private bool m_isFindVisible;

    /// <summary>
    /// Gets or sets the find text of the find pane.
    /// </summary>
    public string FindText
    {
        get => m_findText;

        [MemberNotNull(nameof(m_findText))]
        set
        {
            // Ignoring an unchanged value avoids rebuilding the match list and resetting the
            // current match to the first.
            if (m_findText == value)
                return;

            m_findText = value;
            OnFindTextChanged();
            OnPropertyChanged(nameof(FindText));
        }
    }
    private string m_findText = string.Empty;

    /// <summary>
    /// Gets the number of matches of the find text.
    /// </summary>
    public int MatchCount
    {
        get => m_matchCount;
        private set
        {
            if (m_matchCount == value)
                return;

            m_matchCount = value;
            // The summary is derived from the count, so it is notified too; the same holds for the
            // current index.
            OnPropertyChanged(nameof(MatchSummary));
            OnPropertyChanged(nameof(MatchCount));
        }
    }
    private int m_matchCount = 0;

    /// <summary>
    /// Gets the index of the current match.
    /// </summary>
    public int CurrentMatchIndex
    {
        get => m_currentMatchIndex;
        private set
        {
            if (m_currentMatchIndex == value)
                return;

            m_currentMatchIndex = value;
            OnPropertyChanged(nameof(MatchSummary));
            OnPropertyChanged(nameof(CurrentMatchIndex));
        }
    }
    private int m_currentMatchIndex = -1;

    /// <summary>
    /// Gets the match summary.
    /// </summary>
    public string MatchSummary
    {
        get
        {
            // CurrentMatchIndex is 0-based and -1 when no match is current, hence the +1; e.g.
            // index 2 of 5 shows "3/5".
            return MatchCount > 0
                ? $"{CurrentMatchIndex + 1}/{MatchCount}"
                : $"0/{MatchCount}";
        }
    }

    /// <summary>
    /// Gets the find next command.
    /// </summary>
    public ICommand FindNextCommand { get; }

    /// <summary>
    /// Gets the find previous command.
    /// </summary>
    public ICommand FindPreviousCommand { get; }

    /// <summary>
    /// Gets the open find command.
    /// </summary>
    public ICommand OpenFindCommand { get; }

    /// <summary>
    /// Gets the close find command.
    /// </summary>
    public ICommand CloseFindCommand { get; }

    //-----------------------------------------------------------------------------

    private readonly List<FindMatch> m_matches = [];

    //-----------------------------------------------------------------------------

    private FindMatch? m_currentMatch;

    //-----------------------------------------------------------------------------

    /// <summary>
    /// CollectionView over the container's items, with a filter applied.
    /// </summary>
    private readonly ICollectionView m_itemsView;

    /// <summary>Gets the view of the container's items, with the filter applied.</summary>
    public ICollectionView ItemsView => m_itemsView;

    //-----------------------------------------------------------------------------

    /// <summary>
    /// Gets or sets the free-text string filter (matches any visible column).
    /// </summary>
    public string FilterText
    {
        get => m_filterText;
        set
        {
            // Ordinal comparison: a change of case alone is a new filter value and refreshes the
            // view.
            if (string.Equals(m_filterText, value, StringComparison.Ordinal))
                return;

            m_filterText = value;
            // IsFilterActive depends on all three filter inputs, so every setter raises it before
            // the view is refreshed.
            OnPropertyChanged(nameof(IsFilterActive));
            OnFilterTextChanged();
            OnPropertyChanged(nameof(FilterText));
        }
    }
    private string m_filterText = string.Empty;

    /// <summary>
    /// Gets the columns that can be filtered (visible attribute columns).
    /// </summary>
    public IObservableReadOnlyList<IGridViewColumnInfo> FilterableColumns => ViewSetup.VisibleAttributes;

    /// <summary>
    /// Gets or sets the column dropdown filter (single-column "contains" filter).
    /// </summary>
    public IGridViewColumnInfo? SelectedFilterColumn
    {
        get => m_selectedFilterColumn;
        set
        {
            if (Equals(m_selectedFilterColumn, value))
                return;

            m_selectedFilterColumn = value;
            OnPropertyChanged(nameof(IsFilterActive));
            OnSelectedFilterColumnChanged();
            OnPropertyChanged(nameof(SelectedFilterColumn));
        }
    }
    private IGridViewColumnInfo? m_selectedFilterColumn;

    /// <summary>
    /// Gets or sets the substring the selected dropdown column value must contain.
    /// </summary>
    public string FilterColumnValue
    {
        get => m_filterColumnValue;
        set
        {
            if (string.Equals(m_filterColumnValue, value, StringComparison.Ordinal))
                return;

            m_filterColumnValue = value;
            OnPropertyChanged(nameof(IsFilterActive));
            OnFilterColumnValueChanged();
            OnPropertyChanged(nameof(FilterColumnValue));
        }
    }
    private string m_filterColumnValue = string.Empty;

    //-----------------------------------------------------------------------------

    /// <summary>
    /// Creates a model.
    /// </summary>
    internal static StructuredDocumentTabularEditorVM Create(IStructuredDocument modelDocument, StructuredDocumentVM parent, PelteRa.Models.UserSettings.Components.StructuredDocuments.IStructuredDocumentUserSettings? userSettings = null)
    {
        // The parent is set after construction, so ParentEditionContext is null inside the
        // constructor; commands reach it only when invoked.
        return new StructuredDocumentTabularEditorVM(modelDocument, userSettings) { ParentEditionContext = parent };
    }

    //-----------------------------------------------------------------------------

    /// <summary>
    /// Recomputes the values of all computed attribute values.
    /// </summary>
    public int RecomputeComputedValues()
    {
        // Returns how many computed values were recomputed, across all items and attributes.
        var count = 0;
        foreach (var item in Items)
        {
            foreach (var attVal in item.AttributeValues)
            {
                if (attVal is ComputedAttributeValueVM computed)
                {
                    computed.ForceRecompute();
                    count++;
                }
            }
        }
        return count;
    }

    /// <summary>
    /// Brings the item with the specified id into view.
    /// </summary>
    public bool BringIntoView(PathIdTraverser traverser)
    {
        var id = traverser.CurrentComponent!;
        // A missing id is treated as a broken reference and throws rather than returning false.
        var item = Items.FirstOrDefault(item => item.UniqueId == id.Value.UniqueId) ?? throw new InvalidOperationException(
            $"Document item not found for id '{id}' in document with id '{m_modelDocument.UniqueId}'");

        // The traverser is advanced so the item resolves the remaining path components itself.
        traverser.MoveNext();
        item.BringIntoView(traverser);
        return true;
    }

    /// <summary>
    /// Callback to bring a child view model into view.
    /// </summary>
    public void BringIntoView(IEditionContext child) => ParentEditionContext!.BringIntoView(this);

    /// <summary>
    /// Attempts to select the item with the specified identifier in the tabular view.
    /// </summary>
    /// <param name="itemId">The identifier of the document item to select.</param>
    /// <returns>True if the item was found and selected, false otherwise.</returns>
    public bool TrySelectItem(Guid itemId)
    {
        var item = Items.FirstOrDefault(i => i.UniqueId == itemId);
        if (item is null)
            return false;

        m_container.Select(item);
        return true;
    }

    /// <summary>
    /// Called when document view is activated.
    /// </summary>
    public override void OnActivate()
    {
        ViewSetup.RefreshAttributeDescriptions();

        // Keeps an existing selection; otherwise selects the first row so commands that need a
        // selection are usable.
        if (Items.Any(item => item.IsSelected))
            return;

        if (Items.Count > 0)
            Items[0].IsSelected = true;
    }

    /// <summary>
    /// Method called when an object is dragged over a drop target.
    /// </summary>
    public void DragOver(IDropInfo dropInfo)
    {
        if (dropInfo.Data is not StructuredDocumentItemVM sourceVM ||
            dropInfo.TargetItem is not StructuredDocumentItemVM targetVM ||
            targetVM == sourceVM || !IsEditingEnabled)
            return;

        // Same document means reorder (insert marker); another document means link (highlight
        // target).
        var isSameDocument = targetVM.DocumentPane == sourceVM.DocumentPane;
        // A filtered-out item can't be dropped relative to a filtered view: its slot isn't
        // displayed and the unseen target isn't what the user pointed at.
        if (isSameDocument && IsFilterActive)
            return;

        dropInfo.DropTargetAdorner = isSameDocument ? DropTargetAdorners.Insert : DropTargetAdorners.Highlight;
        dropInfo.Effects = DragDropEffects.Move;
    }

    /// <summary>
    /// Method called when an object is dropped over a drop target.
    /// </summary>
    public void Drop(IDropInfo dropInfo)
    {
        if (dropInfo.Data is not StructuredDocumentItemVM sourceVM ||
            dropInfo.TargetItem is not StructuredDocumentItemVM targetVM ||
            targetVM == sourceVM || !IsEditingEnabled)
            return;

        if (targetVM.DocumentPane == sourceVM.DocumentPane)
        {
            // A subtree drop is only meaningful on the full, unfiltered outline.
            if (IsFilterActive)
                return;
            // InsertIndex is an index into the displayed rows, which equal Items only while no
            // filter hides rows.
            MoveSubtree(sourceVM, dropInfo.InsertIndex);
        }
        else if (sourceVM.DocumentPane.Document is IStructuredDocument sourceDocument)
        {
            // The link is recorded on the source item's own undo stack, since the relation belongs
            // to the source document.
            AddItemLink(sourceDocument, sourceVM.ModelDocumentItem, sourceVM.ActionManager, targetVM.DocumentPane.Document, targetVM.ModelDocumentItem);
        }
    }

    //-----------------------------------------------------------------------------

    /// <summary>
    /// Exports the document to a PDF chosen via a file dialog, shaped by the export
    /// options dialog. The dialog only reports export intent; this method owns the
    /// file chooser and performs the export.
    /// </summary>
    public void ExportAsPdf(IProject project)
    {
        // Throws before any dialog opens when the editor feature is not licensed.
        RequireStructuredDocumentLicence();
        PdfExportContext? context = PrepareExport(project, forPrint: false);
        if (context is null)
            return;

        var saveDialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "PDF files (*.pdf)|*.pdf",
            Title = "Save as PDF",
            OverwritePrompt = true,
            FileName = Path.GetFileNameWithoutExtension(m_modelDocument.File.FullPath),
            AddExtension = true,
        };

        // ShowDialog returns a nullable bool; cancel or close yields false or null, both abort.
        if (saveDialog.ShowDialog() != true)
            return;

        StructuredDocumentPdfExport.SaveAs(saveDialog.FileName, context);
    }

    /// <summary>
    /// Exports the document to an Excel file chosen via a file dialog, using the row
    /// scope chosen in the export options dialog.
    /// </summary>
    public void ExportAsExcel()
    {
        RequireStructuredDocumentLicence();
        var sheetName = Path.GetFileNameWithoutExtension(m_modelDocument.File.FullPath);
        // A null result means the options dialog was cancelled, and nothing is written.
        ExcelExportDialogResult? dialogResult = ServiceProvider.GetGlobalService<IExcelExportOptionsDialogCreator>()
            .ShowDialog(new ExcelExportDialogRequest(sheetName, ViewSetup.SelectedViewConfiguration?.Name, RowScopeOptions()));
        if (dialogResult is null)
            return;

        var saveDialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Excel files (*.xlsx)|*.xlsx",
            Title = "Export as Excel",
            OverwritePrompt = true,
            FileName = sheetName,
            AddExtension = true,
        };

        if (saveDialog.ShowDialog() != true)
            return;

        StructuredDocumentExcelExport.SaveAs(saveDialog.FileName, BuildExcelExportConfiguration(sheetName, dialogResult.RowScope));
    }

    /// <summary>
    /// The Selected/Filtered/All row-scope controls for export dialogs. Selected counts the
    /// selected items, Filtered the items passing the filter and All the document items.
    /// </summary>
    internal ExportRowScopeOptions RowScopeOptions()
    {
        var selectedCount = GetSelectedItems().Count;
        // Counts items passing the filter, including the collapsed-ancestor rule, so it matches
        // what is on screen.
        var filteredCount = Items.Count(PassesFilter);
        // Filtered is only enabled with an active filter and Selected only with a selection; All
        // is the default choice.
        return new ExportRowScopeOptions([
            new ExportRowScopeChoice(EExportRowScope.All, m_modelDocument.Items.Count, true),
            new ExportRowScopeChoice(EExportRowScope.Filtered, filteredCount, IsFilterActive),
            new ExportRowScopeChoice(EExportRowScope.Selected, selectedCount, selectedCount > 0),
        ], EExportRowScope.All);
    }

    /// <summary>
    /// The items in the given row scope (used by both the Excel and PDF exports).
    /// <see cref="EExportRowScope.Selected"/> is the selected items in document order;
    /// <see cref="EExportRowScope.Filtered"/> is the on-screen filter;
    /// <see cref="EExportRowScope.All"/> is the whole document.
    /// </summary>
    internal IReadOnlyList<IStructuredDocumentItem> ItemsInScope(EExportRowScope scope) => scope switch
    {
        EExportRowScope.Filtered => Items.Where(PassesFilter).Select(item => item.ModelDocumentItem).ToList(),
        EExportRowScope.Selected => GetSelectedItems()
            .OrderBy(item => item.Index)
            .Select(item => item.ModelDocumentItem).ToList(),
        _ => m_modelDocument.Items.ToList(),
    };

    /// <summary>
    /// Builds the Excel export configuration for this document, using the current
    /// attribute columns and the given row scope.
    /// </summary>
    internal StructuredDocumentExportConfiguration BuildExcelExportConfiguration(string sheetName, EExportRowScope scope)
    {
        var viewName = ViewSetup.SelectedViewConfiguration?.Name;
        IReadOnlyList<IAttributesExportConfiguration> attributes = viewName is null
            ? GetExportAttributesConfiguration().ToList()
            : GetViewAttributesConfiguration(viewName);
        // Null scoped items means the whole document, so All avoids building a copy of the item
        // list.
        IReadOnlyList<IStructuredDocumentItem>? scopedItems = scope == EExportRowScope.All ? null : ItemsInScope(scope);
        return new StructuredDocumentExportConfiguration(m_modelDocument, attributes, sheetName, scopedItems);
    }

    /// <summary>
    /// Prints the document, shaped by the same export options dialog. The options dialog
    /// only reports print intent; this method performs the print.
    /// </summary>
    public void Print(IProject project)
    {
        RequireStructuredDocumentLicence();
        PdfExportContext? context = PrepareExport(project, forPrint: true);
        if (context is null)
            return;

        StructuredDocumentPrint.Print(context);
    }

    private PdfExportContext? PrepareExport(IProject project, bool forPrint)
    {
        IPdfExportOptionsDialogCreator dialogCreator = ServiceProvider.GetGlobalService<IPdfExportOptionsDialogCreator>();

        var viewNames = m_modelDocument.Configuration.TabularViewConfigurations.Select(view => view.Name).ToList();
        var currentViewName = ViewSetup.SelectedViewConfiguration?.Name;
        PdfExportDialogRequest request = new PdfExportDialogRequest(
            Path.GetFileNameWithoutExtension(m_modelDocument.File.Name).Replace('_', ' '),
            viewNames,
            currentViewName,
            PdfExportSettings.Load(),
            forPrint,
            RowScopeOptions());

        PdfExportDialogResult? dialogResult = dialogCreator.ShowDialog(request);
        if (dialogResult is null)
            return null;

        // The chosen options are persisted as soon as the dialog is confirmed, before the export
        // itself runs.
        PdfExportSettings.Save(dialogResult.Options);

        IReadOnlyList<IAttributesExportConfiguration> attributes;
        if (dialogResult.ViewName is null)
            attributes = GetExportAttributesConfiguration().ToList();
        else
            attributes = GetViewAttributesConfiguration(dialogResult.ViewName);
        // All rows export the whole document; the other scopes export the model items
        // in the chosen scope.
        IReadOnlyList<IStructuredDocumentItem>? scopedItems = dialogResult.RowScope == EExportRowScope.All ? null : ItemsInScope(dialogResult.RowScope);
        return PdfExportContextBuilder.Build(
            project,
            m_modelDocument,
            attributes,
            dialogResult.ViewName ?? currentViewName,
            dialogResult.Options,
            scopedItems);
    }

    /// <summary>
    /// Throws if the current license does not grant the Structured Document Editor, the
    /// module that owns export and print.
    /// </summary>
    private static void RequireStructuredDocumentLicence()
    {
        if (!ServiceProvider.GetGlobalService<IFeatureManager>().IsStructuredDocumentEditingEnabled)
            throw new InvalidOperationException("The Structured Document Editor feature is not licensed.");
    }

    private IReadOnlyList<IAttributesExportConfiguration> GetViewAttributesConfiguration(string viewName)
    {
        var viewConfig = m_modelDocument.Configuration.TabularViewConfigurations
            .FirstOrDefault(v => v.Name == viewName);
        if (viewConfig is null)
            return GetExportAttributesConfiguration().ToList();

        // Column widths are scaled by 0.75 (96 to 72 units per inch); e.g. a 200 wide column
        // becomes 150.
        return viewConfig.AttributeConfigurations
            .Select(a => (IAttributesExportConfiguration) new AttributesExportConfiguration(
                a.Name,
                a.ColumnWidth * 0.75,
                AttributeDatatype(a.Name)))
            .ToList();
    }

    private EAttributeDataType AttributeDatatype(string attributeName)
    {
        // The first item type defining the name wins; an attribute defined by no type exports as
        // text.
        foreach (IStructuredDocumentItemType itemType in m_modelDocument.Configuration.ItemTypes)
        {
            IAttributeDefinition? definition = itemType.GetAttributeDefinition(attributeName);
            if (definition is not null)
                return definition.Type;
        }
        return EAttributeDataType.PlainText;
    }

    //-----------------------------------------------------------------------------

    public override void OnParentEditionContextUpdated()
    {
        base.OnParentEditionContextUpdated();
        m_container.OnParentEditionContextUpdated();
    }

    //-----------------------------------------------------------------------------

    /// <summary>
    /// Disposes of managed resources.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        // Event handlers are removed even when not disposing, so the model and global services
        // keep no reference to this instance.
        if (m_modelDocument is not null)
            UnobserveModelItemTypes(m_modelDocument.Configuration);

        if (m_container is not null)
        {
            m_container.PropertyChanged -= OnContainerPropertyChangedEvent;
            m_container.Items.CollectionChanged -= OnItemsCollectionChangedEvent;
        }

        if (m_clipboard is not null)
        {
            m_clipboard.Changed -= OnClipboardChangedEvent;
        }

        if (m_featureManager is not null)
            m_featureManager.FeatureUpdated -= OnFeatureUpdatedEvent;

        // The user settings are flushed and the container disposed only on explicit disposal, not
        // from a finalizer path.
        if (disposing)
        {
            ViewSetup?.FlushUserSettings();
            m_container.Dispose();
        }
        base.Dispose(disposing);

    }

    //-----------------------------------------------------------------------------

    /// <summary>
    /// Loads columns after the document is loaded.
    /// </summary>
    private void LoadColumns()
    {
        var attributes = m_modelDocument.Configuration.ItemTypes
            .SelectMany(it => it.AttributeDefinitions).Select(ad => ad.Name).Distinct();

        ViewSetup.UpdateAttributes(attributes);
    }
}
