/*
 * Keeps the attribute columns of a tabular structured-document editor in step with a set of named
 * view configurations that choose and size the visible columns. Attribute names become column
 * objects, and the visible list holds the ones the grid shows. Selecting a view rewrites that list
 * and the column widths from the view's attribute configurations. Any other change to visibility
 * or width drops the selection to null, a custom view whose columns are remembered in user
 * settings. Shared views live in the document config and change through undoable actions, while
 * private views live only in user settings, which are saved one second after the last change or at
 * once through FlushUserSettings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Threading;
using I18N.DotNet;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Components.StructuredDocuments.Views;
using PelteRa.Models.UserSettings.Components.StructuredDocuments;
using PelteRa.Services.GridViewColumns;
using PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.Actions;
using Utilities.DotNet.Collections;
using Utilities.DotNet.Collections.Observables;
using Utilities.DotNet.Observables;
using Utilities.DotNet.Services;
using Utilities.DotNet.UndoRedo;
using Utilities.DotNet.WPF.AttachedProperties;
using Utilities.DotNet.WPF.Commands;

namespace PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.Views;

public class StructuredDocumentTabularViewSetup : ObservableObject
{
    private readonly IStructuredDocumentConfig m_documentConfig;
    private readonly StructuredDocumentTabularEditorVM m_editor;
    private readonly IStructuredDocumentUserSettings m_userSettings;
    /// <summary>
    /// Created lazily by the first scheduled save, so it stays null when no save was ever
    /// scheduled.
    /// </summary>
    private DispatcherTimer m_saveTimer;

    public IObservableReadOnlyCollection<IGridViewColumnInfo> Attributes
    {
        get { return m_attributeColumns; }
    }

    public IObservableReadOnlyList<IGridViewColumnInfo> VisibleAttributes
    {
        get { return m_visibleAttributeColumns; }
    }

    public IObservableReadOnlyCollection<StructuredDocumentTabularViewConfigurationVM> ViewConfigurations
    {
        get { return m_viewConfigs; }
    }

    public StructuredDocumentTabularViewConfigurationVM SelectedViewConfiguration
    {
        get { return m_selectedViewConfiguration; }
        set
        {
            // Without this guard, assigning the same view again would re-apply its columns and
            // schedule another settings save, even though SetProperty would raise nothing.
            if (Equals(m_selectedViewConfiguration, value)) {
                return;
            }

            SetProperty(ref m_selectedViewConfiguration, value);
            // A null value takes the custom path, which stores the current visible columns in user
            // settings.
            OnSelectedViewConfigurationUpdated();
            DeleteViewConfigurationCommand?.RaiseCanExecuteChanged();
        }
    }

    public bool HasViewConfigurations
    {
        get { return m_viewConfigs.Count > 0; }
    }

    public StructuredDocumentTabularViewConfigurationVM DefaultViewConfiguration
    {
        // When several views are flagged as default, the earliest in the list wins; the result is
        // null when none is flagged.
        get { return m_viewConfigs.FirstOrDefault(vc => vc.Model.IsDefault); }
    }

    public ICommand EditAttributesVisibilityCommand { get; }

    public IDelegateCommand SaveViewConfigurationCommand { get; }

    public IDelegateCommand DeleteViewConfigurationCommand { get; }

    public bool IsEditingEnabled
    {
        get { return m_editor.IsEditingEnabled; }
    }

    internal StructuredDocumentTabularViewSetup(IStructuredDocumentConfig documentConfig, StructuredDocumentTabularEditorVM editor, IEnumerable<string> attributeNames, IStructuredDocumentUserSettings userSettings = null)
    {
        m_documentConfig = documentConfig;
        m_editor = editor;
        m_userSettings = userSettings;
        EditAttributesVisibilityCommand = new DelegateCommand(OnEditAttributesVisibility);
        SaveViewConfigurationCommand = new DelegateCommand(OnSaveViewConfiguration, () => IsEditingEnabled);
        DeleteViewConfigurationCommand = new DelegateCommand(OnDeleteViewConfiguration, () => IsEditingEnabled && m_selectedViewConfiguration != null);
        // Shared views go in first and private user views after them, and both must exist before
        // ChooseInitialView runs.
        CreateViewConfigurations(documentConfig.TabularViewConfigurations);
        AddUserViews(userSettings);
        UpdateAttributes(attributeNames);
        // Subscribing only after UpdateAttributes means filling the visible list for the first
        // time is not treated as a user change.
        m_visibleAttributeColumns.CollectionChanged += OnVisibleAttributeColumnsCollectionChangedEvent;
        var initialView = ChooseInitialView(m_viewConfigs, userSettings, out var customColumns);
        if (initialView != null) {
            SelectedViewConfiguration = initialView;
        } else {
            // With no saved custom columns, every column stays visible, because CreateColumn adds
            // each new column to the visible list.
            if (customColumns.Count > 0) {
                ApplyColumns(customColumns);
            }

            // With the selection still null, this records the current columns as custom and
            // schedules a save.
            SelectCustomViewConfiguration();
        }
    }

    private readonly ObservableCollection<AttributeColumnInfo> m_attributeColumns = new ObservableCollection<AttributeColumnInfo>();
    private readonly ObservableList<AttributeColumnInfo> m_visibleAttributeColumns = new ObservableList<AttributeColumnInfo>();
    private readonly ObservableList<StructuredDocumentTabularViewConfigurationVM> m_viewConfigs = new ObservableList<StructuredDocumentTabularViewConfigurationVM>();
    private StructuredDocumentTabularViewConfigurationVM m_selectedViewConfiguration;
    /// <summary>
    /// While true, SelectCustomViewConfiguration returns at once, so changes made by code to widths
    /// or the visible list keep the selected view.
    /// </summary>
    private bool m_ignoreColumnChanges;

    internal static StructuredDocumentTabularViewConfigurationVM ChooseInitialView(IEnumerable<StructuredDocumentTabularViewConfigurationVM> views, IStructuredDocumentUserSettings settings, out IReadOnlyList<(string Name, double Width)> customColumns)
    {
        customColumns = Array.Empty<(string Name, double Width)>();
        var all = views.ToList();
        // The settings are checked as an else-if chain, so at most one of the three is consulted.
        // For example, LastUserViewName "A" with no private view named "A" falls through to the
        // default view even when LastViewName is set.
        if (settings?.LastUserViewName != null) {
            var userView = all.FirstOrDefault(vc => vc.IsPrivate && vc.Name == settings.LastUserViewName);
            if (userView != null) {
                return userView;
            }
        } else if (settings?.LastViewName != null) {
            var sharedView = all.FirstOrDefault(vc => !vc.IsPrivate && vc.Name == settings.LastViewName);
            if (sharedView != null) {
                return sharedView;
            }
        } else if (settings?.CustomColumns.Count > 0) {
            customColumns = settings.CustomColumns;
            return null;
        }

        // Returns null with empty customColumns when there is no default view, so the constructor
        // then keeps all columns visible.
        return all.FirstOrDefault(vc => vc.Model.IsDefault);
    }

    internal void FlushUserSettings()
    {
        if (m_userSettings == null) {
            return;
        }

        // Stopping the pending timer keeps the same changes from being saved a second time when it
        // ticks.
        m_saveTimer?.Stop();
        SaveUserSettings();
    }

    internal void UpdateAttributes(IEnumerable<string> attributeNames)
    {
        // The HashSet collapses duplicate names, so each name gets at most one column.
        var names = new HashSet<string>(attributeNames, StringComparer.Ordinal);
        var previousIgnoreColumnChanges = m_ignoreColumnChanges;
        // The previous flag value is restored afterwards, so a caller that already set it keeps
        // it.
        m_ignoreColumnChanges = true;
        try {
            // ToList materialises each query before the columns collection is changed, so the
            // enumeration it came from is not modified while being read.
            names.Where(name => !m_attributeColumns.Any(column => column.Name == name))
                .ToList()
                .ForEach(CreateColumn);
            m_attributeColumns.Where(x => !names.Contains(x.Name))
                .ToList()
                .ForEach(RemoveColumn);
            RefreshAttributeDescriptions();
        }
        finally {
            m_ignoreColumnChanges = previousIgnoreColumnChanges;
        }

        // Re-applying the selected view hides newly added columns the view does not list and
        // restores its widths. With a custom view, new columns simply stay visible.
        if (m_selectedViewConfiguration != null) {
            OnSelectedViewConfigurationUpdated();
        }
    }

    internal void RefreshAttributeDescriptions()
    {
        // Descriptions and definition ids are looked up again by name in the document's item
        // types.
        foreach (var columnInfo in m_attributeColumns) {
            columnInfo.Description = GetAttributeDescription(columnInfo.Name);
            if (columnInfo is AttributeColumnInfo attributeColumn) {
                attributeColumn.AttributeDefinitionId = GetAttributeDefinitionId(columnInfo.Name);
            }
        }
    }

    /// <summary>
    /// Returns false and leaves every view untouched when no column has the old name.
    /// </summary>
    internal bool ProcessAttributeNameChanged(string oldName, string newName)
    {
        var columnInfo = m_attributeColumns.FirstOrDefault(x => x.Name == oldName);
        if (columnInfo == null) {
            return false;
        }

        var definitionId = (columnInfo as AttributeColumnInfo)?.AttributeDefinitionId;
        columnInfo.Name = newName;
        foreach (var viewConfig in m_viewConfigs) {
            foreach (var attributeConfig in viewConfig.Model.AttributeConfigurations) {
                // An attribute configuration matches when it has the column's definition id, or
                // when it has no id and carries the old name. For example, with the column "Size"
                // holding id G, {Name "Size", id null} and {Name "Old", id G} are both renamed.
                var sameDefinition = (definitionId.HasValue && attributeConfig.AttributeDefinitionId == definitionId.Value)
                    || (attributeConfig.AttributeDefinitionId == null && attributeConfig.Name == oldName);
                if (!sameDefinition) {
                    continue;
                }

                attributeConfig.Name = newName;
                // Only configurations matched by name can lack an id here. They take the column's
                // id so later lookups resolve by id, or they stay null when the column has none.
                if (attributeConfig.AttributeDefinitionId == null) {
                    attributeConfig.AttributeDefinitionId = definitionId;
                }
            }
        }

        return true;
    }

    internal void AddViewConfiguration(StructuredDocumentTabularViewConfigurationVM viewConfig)
    {
        // The model goes to the document config and the view model is appended to the list. Unlike
        // InsertViewConfiguration, no HasViewConfigurations notification is raised here.
        m_documentConfig.AddTabularViewConfiguration(viewConfig.Model);
        m_viewConfigs.Add(viewConfig);
    }

    internal int IndexOfViewConfiguration(StructuredDocumentTabularViewConfigurationVM viewConfig)
    {
        return m_viewConfigs.IndexOf(viewConfig);
    }

    internal void InsertViewConfiguration(int index, StructuredDocumentTabularViewConfigurationVM viewConfig)
    {
        // Clamping keeps a stale index from an undo step inside the list, for example 7 with 3
        // views inserts at 3. The document config gets the position counted among shared views
        // only, so both stay in the same order.
        var clampedIndex = Math.Clamp(index, 0, m_viewConfigs.Count);
        // Worked example: with the list [S1, P1, S2] and index 2, one shared view comes before the
        // slot, so the document index is 1.
        var documentIndex = m_viewConfigs.Take(clampedIndex).Count(vc => !vc.IsPrivate);
        m_documentConfig.InsertTabularViewConfiguration(documentIndex, viewConfig.Model);
        m_viewConfigs.Insert(clampedIndex, viewConfig);
        OnPropertyChanged(nameof(HasViewConfigurations));
    }

    internal void RemoveViewConfiguration(StructuredDocumentTabularViewConfigurationVM viewConfig)
    {
        // Clearing the selection first keeps the same columns on screen, now recorded as a custom
        // view.
        if (m_selectedViewConfiguration == viewConfig) {
            SelectedViewConfiguration = null;
        }

        m_viewConfigs.Remove(viewConfig);
        m_documentConfig.RemoveTabularViewConfiguration(viewConfig.Model);
        OnPropertyChanged(nameof(HasViewConfigurations));
    }

    private void OnDeleteViewConfiguration()
    {
        var viewConfig = m_selectedViewConfiguration;
        if (viewConfig == null) {
            return;
        }

        // Private views are removed directly from the list and from user settings, with no undo
        // step. Shared views go through the action manager so they can be undone.
        if (viewConfig.IsPrivate) {
            DeletePrivateView(viewConfig);
            return;
        }

        m_editor.ActionManager.RegisterAndDo(new RemoveViewConfigurationAction(this, viewConfig));
    }

    private void CreateViewConfigurations(IEnumerable<IStructuredDocumentTabularViewNamedConfiguration> viewConfigs)
    {
        // Clearing first makes the list hold exactly the document's shared views.
        m_viewConfigs.Clear();
        m_viewConfigs.AddRange(viewConfigs.Select(x => new StructuredDocumentTabularViewConfigurationVM(x)));
    }

    private void CreateColumn(string name)
    {
        // A NaN width means no width is set. The callback lets the column hide itself, which goes
        // through the visible-list change handler.
        var info = new AttributeColumnInfo(name, double.NaN, c => HideColumn(c)) { AttributeDefinitionId = GetAttributeDefinitionId(name) };
        m_attributeColumns.Add(info);
        m_visibleAttributeColumns.Add(info);
        // From here on, width changes to this column can turn the selection into a custom view.
        info.PropertyChangedEx += OnColumnInfoPropertyChangedEvent;
    }

    private void RemoveColumn(IGridViewColumnInfo columnInfo)
    {
        // The cast holds because every column is created as an AttributeColumnInfo by
        // CreateColumn.
        var info = (AttributeColumnInfo)columnInfo;
        // Unsubscribing keeps a removed column from affecting the selection afterwards.
        info.PropertyChangedEx -= OnColumnInfoPropertyChangedEvent;
        m_attributeColumns.Remove(info);
        m_visibleAttributeColumns.Remove(info);
    }

    private string GetAttributeDescription(string name)
    {
        // The first item type that has a non-blank description for the name wins. The result is
        // null when none has one.
        foreach (var itemType in m_documentConfig.ItemTypes) {
            var description = itemType.GetAttributeDefinition(name)?.Description;
            if (!string.IsNullOrWhiteSpace(description)) {
                return description;
            }
        }

        return null;
    }

    private AttributeColumnInfo ResolveColumn(IStructuredDocumentTabularViewAttributeConfiguration attributeConfig)
    {
        // Matching by definition id first lets a view still find a renamed attribute. The name
        // match covers configurations with no id, and ids that no column has any more.
        if (attributeConfig.AttributeDefinitionId is { } definitionId) {
            var byDefinition = m_attributeColumns.FirstOrDefault(c => c.AttributeDefinitionId == definitionId);
            if (byDefinition != null) {
                return byDefinition;
            }
        }

        return m_attributeColumns.FirstOrDefault(c => c.Name == attributeConfig.Name);
    }

    private Guid? GetAttributeDefinitionId(string name)
    {
        foreach (var itemType in m_documentConfig.ItemTypes) {
            // The first item type that defines the name supplies the id.
            if (itemType.GetAttributeDefinition(name) is { } definition) {
                return definition.UniqueId;
            }
        }

        return null;
    }

    private void HideColumn(IGridViewColumnInfo column)
    {
        m_visibleAttributeColumns.Remove((AttributeColumnInfo)column);
    }

    private void OnlyShowColumns(IEnumerable<AttributeColumnInfo> columns)
    {
        // Clear and AddRange raise collection-change events. Callers that want to keep the
        // selected view set m_ignoreColumnChanges around this call.
        m_visibleAttributeColumns.Clear();
        m_visibleAttributeColumns.AddRange(columns);
    }

    private void OnEditAttributesVisibility()
    {
        var columnsSelectionDialog = ServiceProvider.GetGlobalService<IGridViewColumnsSelectionDialogCreator>().CreateDialog(Attributes, VisibleAttributes, GlobalLocalizer.Localize("Show/Hide Attributes"));
        // Confirming the dialog with the same columns in the same order keeps the selected view. A
        // change in order alone still counts as a change.
        if (columnsSelectionDialog.ShowDialog().GetValueOrDefault() && !columnsSelectionDialog.SelectedColumns.SequenceEqual(m_visibleAttributeColumns)) {
            OnlyShowColumns(columnsSelectionDialog.SelectedColumns.Cast<AttributeColumnInfo>());
        }
    }

    private void OnSaveViewConfiguration()
    {
        var saveDialogCreator = ServiceProvider.GetGlobalService<IViewConfigurationSaveDialogCreator>();
        // The dialog receives every view, private and shared.
        var saveDialog = saveDialogCreator.CreateDialog(m_viewConfigs, null);

        if (saveDialog.ShowDialog().GetValueOrDefault()) {
            if (saveDialog.IsPrivate) {
                SavePrivateView(saveDialog.ViewName, saveDialog.ViewDescription);
                return;
            }

            var viewConfig = m_documentConfig.CreateTabularViewConfiguration(saveDialog.ViewName, saveDialog.ViewDescription);
            viewConfig.IsDefault = saveDialog.IsDefault;
            foreach (var column in m_visibleAttributeColumns) {
                // ActualWidth is NaN before the column has been measured, so the set Width is used
                // instead, and that can itself be NaN.
                var width = double.IsNaN(column.ActualWidth) ? column.Width : column.ActualWidth;
                var attributeConfig = viewConfig.CreateAttributeConfiguration(column.Name, width, column.AttributeDefinitionId);
                viewConfig.AddAttributeConfiguration(attributeConfig);
            }

            var newViewConfig = new StructuredDocumentTabularViewConfigurationVM(viewConfig);
            // Only shared views with the same name are replaced. A private view with that name
            // does not count.
            var existing = m_viewConfigs.FirstOrDefault(vc => !vc.IsPrivate && vc.Name == saveDialog.ViewName);
            IUndoRedoAction action = existing == null
                ? new AddViewConfigurationAction(this, newViewConfig)
                : new ReplaceViewConfigurationAction(this, existing, newViewConfig);
            m_editor.ActionManager.RegisterAndDo(action);
            // Assigning the field instead of the property keeps the columns as they are, since
            // they already match the new view.
            m_selectedViewConfiguration = newViewConfig;
            RememberSelectedView();
            OnPropertyChanged(nameof(SelectedViewConfiguration));
            OnPropertyChanged(nameof(HasViewConfigurations));
        }
    }

    private void SelectCustomViewConfiguration()
    {
        // This is the single path by which width or visibility changes affect the selection.
        if (m_ignoreColumnChanges) {
            return;
        }

        // When the view is already custom, only the custom columns are stored again.
        if (m_selectedViewConfiguration == null) {
            OnSelectedViewConfigurationUpdated();
            return;
        }

        SelectedViewConfiguration = null;
    }

    private void OnSelectedViewConfigurationUpdated()
    {
        if (m_selectedViewConfiguration != null) {
            // Columns are taken in the view's order. Configurations that resolve to no column are
            // skipped, and every other column is hidden.
            var visibleAttributeColumns = new ListEx<AttributeColumnInfo>();
            m_ignoreColumnChanges = true;
            foreach (var attributeConfig in m_selectedViewConfiguration.Model.AttributeConfigurations) {
                var column = ResolveColumn(attributeConfig);
                if (column != null) {
                    // The stored width is copied unchanged, with none of the NaN or positive
                    // checks made in ApplyColumns.
                    column.Width = attributeConfig.ColumnWidth;
                    visibleAttributeColumns.Add(column);
                }
            }

            OnlyShowColumns(visibleAttributeColumns);
            m_ignoreColumnChanges = false;
            RememberSelectedView();
        } else {
            RememberCustomColumns();
        }
    }

    private void RememberSelectedView()
    {
        // Does nothing without settings or a selection. Otherwise it stores the view name under
        // the private or the shared slot to match the view.
        if (m_userSettings == null || m_selectedViewConfiguration == null) {
            return;
        }

        if (m_selectedViewConfiguration.IsPrivate) {
            m_userSettings.RememberUserView(m_selectedViewConfiguration.Name);
        } else {
            m_userSettings.RememberSharedView(m_selectedViewConfiguration.Name);
        }

        ScheduleUserSettingsSave();
    }

    private void AddUserViews(IStructuredDocumentUserSettings settings)
    {
        if (settings == null) {
            return;
        }

        foreach (var userView in settings.UserViews) {
            // User views carry no description here, and they come after the shared views in the
            // list.
            m_viewConfigs.Add(new StructuredDocumentTabularViewConfigurationVM(new UserViewConfiguration(userView.Name, null, userView.Columns)));
        }
    }

    private void SavePrivateView(string name, string description)
    {
        // Widths are captured as in OnSaveViewConfiguration, taking the measured width when known
        // and the set width otherwise.
        var columns = m_visibleAttributeColumns
            .Select(c => (Name: c.Name, Width: double.IsNaN(c.ActualWidth) ? c.Width : c.ActualWidth))
            .ToList();
        var existing = m_viewConfigs.FirstOrDefault(vc => vc.IsPrivate && vc.Name == name);
        // A private view with the same name is updated in place, so saving under an existing name
        // overwrites it.
        if (existing?.UserView != null) {
            existing.UserView.ReplaceColumns(columns);
            existing.UserView.Description = description;
        } else {
            existing = new StructuredDocumentTabularViewConfigurationVM(new UserViewConfiguration(name, description, columns));
            m_viewConfigs.Add(existing);
        }

        // Only the name and columns are handed to the settings. Without settings, the view exists
        // only in memory.
        m_userSettings?.SaveUserView(name, columns);
        m_selectedViewConfiguration = existing;
        RememberSelectedView();
        OnPropertyChanged(nameof(SelectedViewConfiguration));
        OnPropertyChanged(nameof(HasViewConfigurations));
    }

    private void DeletePrivateView(StructuredDocumentTabularViewConfigurationVM viewConfig)
    {
        // Clearing the selection first turns the current columns into a custom view before the
        // view is removed.
        if (m_selectedViewConfiguration == viewConfig) {
            SelectedViewConfiguration = null;
        }

        m_viewConfigs.Remove(viewConfig);
        m_userSettings?.RemoveUserView(viewConfig.Name);
        if (m_userSettings != null) {
            ScheduleUserSettingsSave();
        }

        OnPropertyChanged(nameof(HasViewConfigurations));
    }

    private void RememberCustomColumns()
    {
        if (m_userSettings == null) {
            return;
        }

        // Records the visible columns in order with their widths, which ChooseInitialView returns
        // on the next start when no view name is stored.
        m_userSettings.RememberCustomColumns(m_visibleAttributeColumns.Select(c => (Name: c.Name, Width: double.IsNaN(c.ActualWidth) ? c.Width : c.ActualWidth)).ToList());
        ScheduleUserSettingsSave();
    }

    private void ScheduleUserSettingsSave()
    {
        if (m_saveTimer == null) {
            m_saveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            m_saveTimer.Tick += OnSaveTimerTick;
        }

        // Restarting on every call debounces the saves. A burst of width changes during a drag
        // ends in one save one second after the last change.
        m_saveTimer.Stop();
        m_saveTimer.Start();
    }

    private void OnSaveTimerTick(object sender, EventArgs e)
    {
        // A DispatcherTimer repeats until stopped, so stopping it here makes each scheduled save
        // run once.
        m_saveTimer.Stop();
        SaveUserSettings();
    }

    private void SaveUserSettings()
    {
        try {
            // Every path that reaches here has already checked that m_userSettings is not null:
            // FlushUserSettings checks it directly, and each caller of ScheduleUserSettingsSave
            // returns early without settings.
            m_userSettings.Save();
        }
        catch (Exception) {
            // persisting view preferences must never fail the tabular editor
        }
    }

    private void ApplyColumns(IReadOnlyList<(string Name, double Width)> columns)
    {
        var visibleAttributeColumns = new ListEx<AttributeColumnInfo>();
        m_ignoreColumnChanges = true;
        foreach (var (name, width) in columns) {
            // Saved custom columns are matched by name only. For example, [("A", 120), ("Z", 80)]
            // with no column Z shows only A, at width 120.
            var column = m_attributeColumns.FirstOrDefault(c => c.Name == name);
            if (column != null) {
                // A NaN, zero or negative saved width leaves the column's current width.
                if (!double.IsNaN(width) && width > 0) {
                    column.Width = width;
                }

                visibleAttributeColumns.Add(column);
            }
        }

        // When no saved name matches a column, the visible list is left as it was, so all columns
        // stay shown.
        if (visibleAttributeColumns.Count > 0) {
            OnlyShowColumns(visibleAttributeColumns);
        }

        m_ignoreColumnChanges = false;
    }

    private void OnColumnInfoPropertyChangedEvent(object sender, IPropertyChangedExEventArgs e)
    {
        // Only width changes count as a user edit. Other property changes, such as a new
        // description or name, keep the selected view.
        if (e.PropertyName == nameof(AttributeColumnInfo.Width)) {
            SelectCustomViewConfiguration();
        }
    }

    private void OnVisibleAttributeColumnsCollectionChangedEvent(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Any change to the visible list counts, whether an add, remove, move or clear.
        SelectCustomViewConfiguration();
    }
}
