/*
 * Edits the attribute definitions of one element type model. The model's existing definitions are
 * wrapped in AttributeDefinitionVM objects and kept in an observable list, which the UI shows
 * sorted by validated name. Adding, removing and changing the type of an attribute each go through
 * ActionManager as an action object. The instance passes itself into those actions, and
 * AddAttributeDefinition, RemoveAttributeDefinition and ReplaceAttributeDefinitionVM keep the
 * list, the selection and the model in step. Derived classes override the internal virtual hooks
 * to report stored data, plan type conversions and fill converted values. The base defaults treat
 * every attribute as empty and disable type changes.
 */
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.Models.Common.Attributes.Values;
using PelteRa.Models.Common.Elements;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Issues;
using PelteRa.Services.Configuration;
using PelteRa.Services.FeatureManagement;
using PelteRa.ViewModels.Services.Governance;
using PelteRa.ViewModels.Common.Configuration.Actions;
using PelteRa.ViewModels.Common.Configuration.Attributes.Definitions;
using PelteRa.ViewModels.Common.EditionContexts;
using PelteRa.ViewModels.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;
using Utilities.DotNet;
using Utilities.DotNet.Collections.Observables;
using Utilities.DotNet.Services;
using Utilities.DotNet.WPF.Commands;

namespace PelteRa.ViewModels.Common.Configuration.Elements;

public abstract class ElementTypeConfigVM : NestedEditionContext, IEditionContextContainer
{
    #region Properties

    internal IElementType Model { get; }

    public IObservableReadOnlyCollection<AttributeDefinitionVM> AttributeDefinitions => m_attributeDefinitions;
    /// <summary>
    /// Items must be added and removed only through AddAttribute and RemoveAttribute, so that each
    /// item's PropertyChanged subscription stays paired with its membership.
    /// </summary>
    private readonly ObservableList<AttributeDefinitionVM> m_attributeDefinitions = new();

    private AttributeDefinitionVM? m_selectedAttributeDefinition;
    public AttributeDefinitionVM? SelectedAttributeDefinition
    {
        get => m_selectedAttributeDefinition;
        // The equality check suppresses redundant notifications. The tooltip and command states
        // are refreshed before SelectedAttributeDefinition itself is announced.
        set
        {
            if (Equals(m_selectedAttributeDefinition, value))
                return;
            m_selectedAttributeDefinition = value;
            OnPropertyChanged(nameof(RemoveSelectedAttributeToolTip));
            OnSelectedAttributeDefinitionChanged();
            OnPropertyChanged(nameof(SelectedAttributeDefinition));
        }
    }

    public AttributeTypeAdder[] AvailableAttributeTypes { get; }
    public IDelegateCommand RemoveSelectedAttributeCommand { get; }

    /// <summary>
    /// With the base AttributeHasData, which always returns false, this is always "Remove
    /// Attribute". Only an override that reports data on the selected attribute yields the longer
    /// explanation.
    /// </summary>
    public string RemoveSelectedAttributeToolTip => SelectedAttributeDefinition == null || !AttributeHasData(SelectedAttributeDefinition)
        ? "Remove Attribute"
        : $"Cannot remove '{SelectedAttributeDefinition.ValidatedName}': it contains data. Rename it or change its type instead, or clear the values first.";
    public bool IsAttributeRemovalVisible => m_featureManager.IsAttributeRemovalEnabled;
    public IDelegateCommand ChangeSelectedAttributeTypeCommand { get; }
    /// <summary>
    /// This is initialised before the constructor body runs, so it is already available when the
    /// constructor builds the remove command and subscribes to FeatureUpdated.
    /// </summary>
    private readonly IFeatureManager m_featureManager = ServiceProvider.GetGlobalService<IFeatureManager>();

    private bool m_isAddAttributeTypeOpen;
    public bool IsAddAttributeTypeOpen
    {
        get => m_isAddAttributeTypeOpen;
        set
        {
            if (m_isAddAttributeTypeOpen == value)
                return;
            m_isAddAttributeTypeOpen = value;
            OnPropertyChanged(nameof(IsAddAttributeTypeOpen));
        }
    }

    /// <summary>
    /// This is recomputed from all children on each read. OnAttributeDefinitionPropertyChangedEvent
    /// re-raises it whenever a child reports a change to its own severity.
    /// </summary>
    public override EIssueSeverity? HighestIssueSeverity => EditionContextHelper.HighestIssueSeverity(m_attributeDefinitions);

    #endregion

    private protected ElementTypeConfigVM(IElementType model)
    {
        Model = model;

        // AddAttribute is used here instead of AddAttributeDefinition so the definitions already
        // in the model are not added to it a second time and no undoable action is recorded.
        foreach (var attributeDefinitionModel in model.AttributeDefinitions)
            AddAttribute(AttributeDefinitionVM.Create(attributeDefinitionModel, this));

        // The sort is applied to the default collection view of the list, so it affects every
        // binding that uses that default view. Renames are handled later by refreshing this view.
        AttributeDefinitionsView.SortDescriptions.Add(new("ValidatedName", ListSortDirection.Ascending));

        // The commands are still null at this point. That is why
        // OnSelectedAttributeDefinitionChanged uses null-conditional calls. If the model has no
        // definitions, the selection stays null.
        SelectedAttributeDefinition = m_attributeDefinitions.FirstOrDefault();

        // Each entry closes over one data type. Choosing it runs CreateAttribute with that type,
        // and the label is used only for display.
        AvailableAttributeTypes =
        [
            new AttributeTypeAdder("Plain Text", () => CreateAttribute(EAttributeDataType.PlainText)),
            new AttributeTypeAdder("Rich Text", () => CreateAttribute(EAttributeDataType.RichText)),
            new AttributeTypeAdder("Integer", () => CreateAttribute(EAttributeDataType.Integer)),
            new AttributeTypeAdder("Real", () => CreateAttribute(EAttributeDataType.Real)),
            new AttributeTypeAdder("Boolean", () => CreateAttribute(EAttributeDataType.Boolean)),
            new AttributeTypeAdder("Date/Time", () => CreateAttribute(EAttributeDataType.DateTime)),
            new AttributeTypeAdder("Selection", () => CreateAttribute(EAttributeDataType.Selection)),
            new AttributeTypeAdder("Computed", () => CreateAttribute(EAttributeDataType.Computed)),
        ];

        // Enabled only when removal is enabled as a feature, an attribute is selected, that
        // attribute holds no data, and the governance check allows "attribute.remove". The state
        // is re-queried on selection changes and on feature updates.
        RemoveSelectedAttributeCommand = new DelegateCommand(
            RemoveSelectedAttribute,
            () => m_featureManager.IsAttributeRemovalEnabled
                && SelectedAttributeDefinition is not null
                && !AttributeHasData(SelectedAttributeDefinition)
                && GovernanceGate.Can("attribute.remove", null).Allowed);
        // This handler is detached again in Dispose.
        m_featureManager.FeatureUpdated += OnFeatureUpdatedEvent;

        ChangeSelectedAttributeTypeCommand = new DelegateCommand(
            ChangeSelectedAttributeType,
            () => SelectedAttributeDefinition is not null && SupportsAttributeTypeChange);
    }

    /// <summary>
    /// Together with the hooks below, these are no-op defaults. Type change stays disabled and no
    /// plan is produced unless a derived class overrides them.
    /// </summary>
    internal virtual bool SupportsAttributeTypeChange => false;

    internal virtual bool AttributeHasData(AttributeDefinitionVM attributeDefinition)
        => false;

    internal virtual IReadOnlyList<ISelectionAttributeValue> GetSelectionValues(ISelectionAttributeDefinition definition)
        => [];

    internal virtual AttributeConversionPlan? PlanAttributeTypeChange(
        AttributeDefinitionVM attributeDefinition,
        EAttributeDataType targetType)
        => null;

    internal virtual void FillConvertedValues(IAttributeDefinition newDefinition, AttributeConversionPlan plan)
    {
    }

    /// <summary>
    /// Event handlers are detached whether or not disposing is true. The child view models and the
    /// list are disposed only on an explicit dispose.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        m_featureManager.FeatureUpdated -= OnFeatureUpdatedEvent;

        foreach (var attributeDefinition in m_attributeDefinitions)
            attributeDefinition.PropertyChanged -= OnAttributeDefinitionPropertyChangedEvent;

        if (disposing)
        {
            m_attributeDefinitions.DisposeAll();
            m_attributeDefinitions.Dispose();
        }

        base.Dispose(disposing);
    }

    private ICollectionView AttributeDefinitionsView => CollectionViewSource.GetDefaultView(AttributeDefinitions);

    /// <summary>
    /// Only updates to the attribute-removal feature matter here, because both removal visibility
    /// and the remove command depend on it.
    /// </summary>
    private void OnFeatureUpdatedEvent(string featureName)
    {
        if (featureName == nameof(IFeatureManager.IsAttributeRemovalEnabled))
        {
            OnPropertyChanged(nameof(IsAttributeRemovalVisible));
            RemoveSelectedAttributeCommand.RaiseCanExecuteChanged();
        }
    }

    private void OnSelectedAttributeDefinitionChanged()
    {
        RemoveSelectedAttributeCommand?.RaiseCanExecuteChanged();
        ChangeSelectedAttributeTypeCommand?.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(RemoveSelectedAttributeToolTip));
    }

    /// <summary>
    /// After the action runs, the first item of the underlying list is selected, which is not
    /// necessarily the first item in the sorted view. If no attributes remain, the selection
    /// becomes null.
    /// </summary>
    private void RemoveSelectedAttribute()
    {
        if (SelectedAttributeDefinition is not { } attributeDefinition)
            return;
        if (AttributeHasData(attributeDefinition))
            return; // Belt and braces: the controls are disabled, so this is unreachable via UI
        ActionManager.RegisterAndDo(new RemoveAttributeDefinitionAction(attributeDefinition, this));
        SelectedAttributeDefinition = m_attributeDefinitions.FirstOrDefault();
    }

    /// <summary>
    /// The dialog receives a callback that asks PlanAttributeTypeChange for a plan for each target
    /// type. Cancelling, or closing without a plan, changes nothing. The tooltip is refreshed
    /// afterwards because the converted attribute may now hold or lack data.
    /// </summary>
    private void ChangeSelectedAttributeType()
    {
        if (SelectedAttributeDefinition is not { } attributeDefinition)
            return;

        var dialog = ServiceProvider.GetGlobalService<IAttributeTypeChangeDialogCreator>()
            .CreateDialog(attributeDefinition.ValidatedName, attributeDefinition.Model.Type,
                targetType => PlanAttributeTypeChange(attributeDefinition, targetType));

        if (dialog.ShowDialog() != true || dialog.SelectedPlan is null)
            return;

        ActionManager.RegisterAndDo(new ChangeAttributeTypeAction(attributeDefinition, dialog.SelectedPlan, this));
        OnPropertyChanged(nameof(RemoveSelectedAttributeToolTip));
    }

    /// <summary>
    /// The add popup is closed first. The name is made unique against the current validated names,
    /// for example "New Attribute" when no attribute already uses that name. OnCreated runs only
    /// after the add action has been registered and executed.
    /// </summary>
    private void CreateAttribute(EAttributeDataType type)
    {
        IsAddAttributeTypeOpen = false;

        var reservedNames = m_attributeDefinitions.Select(ad => ad.ValidatedName);
        var attributeDefinitionVM = AttributeDefinitionVM.Create(
            NameHelper.SuggestUniqueName("New Attribute", reservedNames),
            type,
            this);

        ActionManager.RegisterAndDo(new AddAttributeDefinitionAction(attributeDefinitionVM, this));
        attributeDefinitionVM.OnCreated();
    }

    /// <summary>
    /// Updates the view-model list and the selection before the model. The new attribute becomes
    /// the selection, which refreshes both commands.
    /// </summary>
    public void AddAttributeDefinition(AttributeDefinitionVM attributeDefinition)
    {
        AddAttribute(attributeDefinition);
        SelectedAttributeDefinition = attributeDefinition;
        Model.AddAttributeDefinition(attributeDefinition.Model);
    }

    /// <summary>
    /// The selection is left unchanged here. RemoveSelectedAttribute resets the selection after its
    /// action has run.
    /// </summary>
    public void RemoveAttributeDefinition(AttributeDefinitionVM attributeDefinition)
    {
        RemoveAttribute(attributeDefinition);
        Model.RemoveAttributeDefinition(attributeDefinition.Model);
    }

    /// <summary>
    /// Only the view-model list changes here; the model is not touched. The replacement is appended
    /// to the list, and the sorted view places it by name. It is selected only if the replaced item
    /// had been selected.
    /// </summary>
    internal void ReplaceAttributeDefinitionVM(AttributeDefinitionVM current, AttributeDefinitionVM replacement)
    {
        bool wasSelected = SelectedAttributeDefinition == current;
        RemoveAttribute(current);
        AddAttribute(replacement);
        if (wasSelected)
            SelectedAttributeDefinition = replacement;
    }

    private void AddAttribute(AttributeDefinitionVM attributeDefinition)
    {
        m_attributeDefinitions.Add(attributeDefinition);
        attributeDefinition.PropertyChanged += OnAttributeDefinitionPropertyChangedEvent;
    }

    private void RemoveAttribute(AttributeDefinitionVM attributeDefinition)
    {
        attributeDefinition.PropertyChanged -= OnAttributeDefinitionPropertyChangedEvent;
        m_attributeDefinitions.Remove(attributeDefinition);
    }

    public override void OnActivate()
    {
        SelectedAttributeDefinition?.OnActivate();
    }

    /// <summary>
    /// Selecting the child first means the parent reveals this context with the requested attribute
    /// already shown.
    /// </summary>
    public void BringIntoView(IEditionContext child)
    {
        if (child is AttributeDefinitionVM attributeDefinition)
            SelectedAttributeDefinition = attributeDefinition;

        ParentEditionContext.BringIntoView(this);
    }

    /// <summary>
    /// The base update runs first, then the update is passed on to every attribute definition.
    /// </summary>
    public override void OnParentEditionContextUpdated()
    {
        base.OnParentEditionContextUpdated();
        foreach (var attributeDefinition in m_attributeDefinitions)
        {
            attributeDefinition.OnParentEditionContextUpdated();
        }
    }

    /// <summary>
    /// A rename does not reorder the sorted view by itself, so the view is refreshed to re-sort it.
    /// </summary>
    private void OnAttributeDefinitionPropertyChangedEvent(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(HighestIssueSeverity))
        {
            OnPropertyChanged(nameof(HighestIssueSeverity));
        }
        else if (e.PropertyName == nameof(AttributeDefinitionVM.ValidatedName))
        {
            AttributeDefinitionsView.Refresh();
        }
    }
    /// <summary>
    /// The current main content is taken as the first attribute whose model is flagged as main
    /// content. Setting it on the attribute that already holds it does nothing. Otherwise the
    /// action receives the previous holder, which may be null. Clearing it acts only when the given
    /// attribute is that current holder.
    /// </summary>
    public void SetIsMainContent(AttributeDefinitionVM attributeDefinitionVM, bool isMainContent)
    {
        var currMainContent = AttributeDefinitions.FirstOrDefault(ad => ad.Model.IsMainContent);
        if (isMainContent)
        {
            if (currMainContent == attributeDefinitionVM)
                return;

            ActionManager.RegisterAndDo(new SetMainContentAction(attributeDefinitionVM, currMainContent));
        }
        else
        {
            if (currMainContent != attributeDefinitionVM)
                return;

            ActionManager.RegisterAndDo(new UnsetMainContentAction(attributeDefinitionVM));
        }
    }

    /// <summary>
    /// The string parameter of SelectCommand is ignored, and every invocation runs the callback.
    /// </summary>
    public sealed class AttributeTypeAdder
    {
        public string Name { get; }
        public ICommand SelectCommand { get; }

        public AttributeTypeAdder(string name, Action callback)
        {
            Name = name;
            SelectCommand = new DelegateCommand<string>(_ => callback());
        }
    }
}
