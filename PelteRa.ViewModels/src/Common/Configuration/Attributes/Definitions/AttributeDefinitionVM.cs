/*
 * Wraps an attribute definition model for editing inside an element type configuration, and turns
 * edits into undoable actions and validation errors. Name and description edits arrive through the
 * two text box managers' TextChanged events. Each edit is registered with ActionManager and then
 * applied to the model. Undo and redo come back through SetState, which re-applies the stored text
 * box state, reprocesses the text and moves focus to the field. Create picks the concrete subclass
 * from the model's data type and attaches the parent before any validation. Changes raised by the
 * model drive initial-value errors, auto-id state and a per-subclass hook.
 */
using PelteRa.Actions.Generic;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.Models.Common.Naming;
using PelteRa.Models.Issues;
using PelteRa.Services.Configuration;
using PelteRa.Services.FeatureManagement;
using PelteRa.ViewModels.Common.Configuration.Actions;
using PelteRa.ViewModels.Common.Configuration.Attributes.Datatypes;
using PelteRa.ViewModels.Common.Configuration.Elements;
using PelteRa.ViewModels.Common.EditionContexts;
using PelteRa.ViewModels.Common.Errors;
using System;
using Utilities.DotNet.Services;
using Utilities.DotNet.UndoRedo;
using Utilities.DotNet.UndoRedo.Generators;
using Utilities.DotNet.WPF.AttachedProperties;
using Utilities.DotNet.WPF.Commands;
using Utilities.DotNet.WPF.Common;

namespace PelteRa.ViewModels.Common.Configuration.Attributes.Definitions
{
    /// <summary>
    /// Base class for Attribute Definition ViewModels.
    /// </summary>
    /// <remarks>
    /// Typically, an Attribute Definition ViewModel wraps a corresponding Attribute Definition Model,
    /// that is the <see cref="Model"/> property.
    /// </remarks>
    public abstract class AttributeDefinitionVM : NestedEditionContextWithValidation, IEditionContextContainer, IStateSetter<TextBoxState>
    {
        #region Public data

        /// <summary>
        /// Holds the text as typed, which can be an invalid name; the model only receives names
        /// that pass ValidateName.
        /// </summary>
        public TextBoxStateManager NameTBSM { get; }

        public TextBoxStateManager DescriptionTBSM { get; }

        public AttributeDatatypeVM Datatype { get; }

        /// <summary>
        /// True only when AttributeDatatypeVM.Create returned a view model for the model's
        /// datatype.
        /// </summary>
        public bool IsComplex => (Datatype is not null);

        /// <summary>
        /// Reads the model, so while the name text box holds rejected input this still shows the
        /// last accepted name.
        /// </summary>
        public string ValidatedName => Model.Name;

        /// <summary>
        /// An unlisted enum value yields an empty string here, whereas Create throws for it.
        /// </summary>
        public string Type => (Model.Type) switch
        {
            EAttributeDataType.PlainText => "Plain Text",
            EAttributeDataType.RichText => "Rich Text",
            EAttributeDataType.Integer => "Integer",
            EAttributeDataType.Real => "Real",
            EAttributeDataType.Selection => "Selection",
            EAttributeDataType.Boolean => "Boolean",
            EAttributeDataType.DateTime => "Date/Time",
            EAttributeDataType.Computed => "Computed",
            _ => string.Empty
        };

        /// <summary>
        /// Combines this object's own issues with the datatype's; with no datatype, null is passed
        /// for that side.
        /// </summary>
        public override EIssueSeverity? HighestIssueSeverity => IssueSeverityHelper
            .GetHighestSeverity(base.HighestIssueSeverity, Datatype?.HighestIssueSeverity);

        /// <summary>
        /// Limited to plain and rich text attributes; OnFeatureUpdatedEvent re-raises this when the
        /// feature flag changes.
        /// </summary>
        public bool ShowAutoIdConfiguration => (Model.Type is EAttributeDataType.PlainText or EAttributeDataType.RichText) 
                                               && m_featureManager.IsAutoIdConfigurationEnabled;

        /// <summary>
        /// Turning auto-id on creates a default configuration and turning it off passes null, both
        /// as undoable actions; the notification is raised even when the value did not change.
        /// </summary>
        public bool IsAutoIdEnabled
        {
            get => (Model.AutoId is not null);
            set
            {
                if (value != IsAutoIdEnabled)
                {
                    ApplyAutoIdChange(value ? new AutoIdConfiguration() : null);
                }

                OnPropertyChanged();
            }
        }

        public IDelegateCommand ConfigureAutoIdCommand { get; }

        /// <summary>
        /// The setter does not write the model itself; the parent element type receives this
        /// attribute and the requested value.
        /// </summary>
        public bool IsMainContent
        {
            get => Model.IsMainContent;
            set
            {
                if (IsMainContent == value)
                {
                    return;
                }

                (ParentEditionContext as ElementTypeConfigVM).SetIsMainContent(this, value);

                OnPropertyChanged();
            }
        }

        #endregion // Public data

        #region Methods

        /// <summary>
        /// Only forwards activation to the datatype, when there is one.
        /// </summary>
        public override void OnActivate()
        {
            Datatype?.OnActivate();
        }

        /// <summary>
        /// The child argument is ignored; the whole attribute is brought into view within the
        /// parent.
        /// </summary>
        public void BringIntoView(IEditionContext child)
        {
            ParentEditionContext.BringIntoView(this);
        }

        /// <summary>
        /// Undo/redo entry point for the two text boxes: the stored state is applied, the text is
        /// processed again so validation and model follow it, and then the field is focused. Any
        /// other target id is ignored.
        /// </summary>
        public virtual void SetState(object targetId, TextBoxState stateInfo)
        {
            if (targetId == NameTBSM)
            {
                NameTBSM.SetState(stateInfo);
                ProcessNameChange(NameTBSM.Text);
                BringNameIntoView();
            }
            else if (targetId == DescriptionTBSM)
            {
                DescriptionTBSM.SetState(stateInfo);
                ProcessDescriptionChange(DescriptionTBSM.Text);
                BringDescriptionIntoView();
            }
        }

        public override void OnParentEditionContextUpdated()
        {
            base.OnParentEditionContextUpdated();

            Datatype?.OnParentEditionContextUpdated();
        }

        #endregion // Methods

        #region Internal properties

        internal IAttributeDefinition Model { get; }

        #endregion // Internal properties

        #region Internal methods

        /// <summary>
        /// Selection models are split by IsMultiSelection into the multi- or single-selection view
        /// model. The parent must be set before ValidateName, because the uniqueness check reads
        /// the sibling attributes through ParentEditionContext. An invalid name only records an
        /// error; the view model is still returned.
        /// </summary>
        internal static AttributeDefinitionVM Create(IAttributeDefinition model, ElementTypeConfigVM elementType)
        {
            AttributeDefinitionVM attributeDefinitionVM = model.Type switch
            {
                EAttributeDataType.Integer => new IntegerAttributeDefinitionVM(model),
                EAttributeDataType.Real => new RealAttributeDefinitionVM(model),
                EAttributeDataType.PlainText => new PlainTextAttributeDefinitionVM(model),
                EAttributeDataType.RichText => new RichTextAttributeDefinitionVM(model),
                EAttributeDataType.Boolean => new BooleanAttributeDefinitionVM(model),
                EAttributeDataType.DateTime => new DateTimeAttributeDefinitionVM(model),
                EAttributeDataType.Selection => ((ISelectionAttributeDefinition)model).IsMultiSelection
                                                ? (AttributeDefinitionVM)new MultiSelectionAttributeDefinitionVM(model)
                                                : new SingleSelectionAttributeDefinitionVM(model),
                EAttributeDataType.Computed => new ComputedAttributeDefinitionVM(model),
                _ => throw new ArgumentException($"Unexpected Attribute type '{model.Type}'")
            };

            attributeDefinitionVM.ParentEditionContext = elementType;

            attributeDefinitionVM.ValidateName(model.Name);

            return attributeDefinitionVM;
        }

        /// <summary>
        /// A new selection attribute is given one choice, "New Choice", which also becomes its
        /// initial value, so it starts with a selection.
        /// </summary>
        internal static AttributeDefinitionVM Create(string name, EAttributeDataType type, ElementTypeConfigVM elementType)
        {
            IAttributeDefinition model = elementType.Model.CreateAttributeDefinition(name, type, null);

            if (model is ISelectionAttributeDefinition selectionAttributeDefinition)
            {
                var choice = selectionAttributeDefinition.DatatypeConfig.CreateChoice("New Choice", null);
                selectionAttributeDefinition.DatatypeConfig.AddChoice(choice);
                selectionAttributeDefinition.InitialValue = selectionAttributeDefinition.CreateValue(choice);
            }

            return Create(model, elementType);
        }

        /// <summary>
        /// Selects the whole name and focuses it, so typing replaces it; for "Attribute1" the
        /// selection covers 10 characters.
        /// </summary>
        internal void OnCreated()
        {
            NameTBSM.CaretIndex = 0;
            NameTBSM.SelectionStart = 0;
            NameTBSM.SelectionLength = NameTBSM.Text.Length;

            NameSetFocus.Activate();
        }

        /// <summary>
        /// Writes the model directly and only notifies, without registering an undo action.
        /// </summary>
        internal void SetIsMainContent(bool isMainContent)
        {
            Model.IsMainContent = isMainContent;

            OnPropertyChanged(nameof(IsMainContent));
        }

        #endregion // Internal methods

        #region Protected properties
        protected override string TraceInfo => $"ValidatedName: {ValidatedName}, Type: {Type}, " + base.TraceInfo;
        #endregion // Protected properties

        #region Private data

        /// <summary>
        /// These triggers are activated by the Bring*IntoView methods to move keyboard focus to the
        /// matching field.
        /// </summary>
        public DelegateTrigger NameSetFocus { get; } = new();

        public DelegateTrigger DescriptionSetFocus { get; } = new();

        public DelegateTrigger InitialValueSetFocus { get; } = new();

        /// <summary>
        /// Taken from the global service provider when the object is built; the FeatureUpdated
        /// subscription is removed in Dispose.
        /// </summary>
        private readonly IFeatureManager m_featureManager = ServiceProvider.GetGlobalService<IFeatureManager>();

        #endregion // Private data

        #region Private constructor

        /// <summary>
        /// The text boxes are seeded from the model, and a null description becomes an empty
        /// string. The auto-id command can execute only while auto-id is on, and its CanExecute is
        /// refreshed when the model's AutoId changes.
        /// </summary>
        private protected AttributeDefinitionVM(IAttributeDefinition model)
        {
            Model = model;
            Model.PropertyChanged += OnModelPropertyChangedEvent;

            Datatype = AttributeDatatypeVM.Create(model.Datatype, this);

            if (Datatype is not null)
            {
                Datatype.PropertyChanged += OnDatatypePropertyChangedEvent;
            }

            NameTBSM = new(model.Name);
            DescriptionTBSM = new(model.Description ?? string.Empty);

            NameTBSM.TextChanged += OnNameChangedEvent;
            DescriptionTBSM.TextChanged += OnDescriptionChangedEvent;

            ConfigureAutoIdCommand = new DelegateCommand(ConfigureAutoId, () => IsAutoIdEnabled);

            m_featureManager.FeatureUpdated += OnFeatureUpdatedEvent;
        }

        #endregion // Private constructor

        #region Private methods

        /// <summary>
        /// Hook for subclasses, called after the base handling for each change with a non-null
        /// property name.
        /// </summary>
        private protected virtual void OnModelPropertyChangedEvent(string propertyName) { }

        /// <summary>
        /// A model status that is an IIssueInfo becomes an error pointing back to the initial value
        /// field; any other status, null included, clears the error.
        /// </summary>
        private protected void UpdateInitialValueValidation()
        {
            DocumentErrorInfo? errorInfo = null;

            if (Model.InitialValueValidationStatus is IIssueInfo statusInfo)
            {
                errorInfo = new DocumentErrorInfo(ErrorManager, statusInfo.Severity,
                                                  "Invalid initial value for attribute '" + Model.Name + "'", statusInfo.Description,
                                                  BringInitialValueIntoView,
                                                  statusInfo.Description);
            }

            SetInitialValueError(errorInfo);
        }

        /// <summary>
        /// Each subclass chooses the error key, or ignores the error.
        /// </summary>
        private protected abstract void SetInitialValueError(DocumentErrorInfo? errorInfo);

        private protected void BringInitialValueIntoView()
        {
            ParentEditionContext.BringIntoView(this);
            InitialValueSetFocus.Activate();
        }

        /// <summary>
        /// Event handlers are detached whatever the value of disposing. The datatype is disposed
        /// only while this object is still its parent.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            m_featureManager.FeatureUpdated -= OnFeatureUpdatedEvent;

            if (Model is not null)
            {
                Model.PropertyChanged -= OnModelPropertyChangedEvent;
            }

            if (Datatype is not null)
            {
                Datatype.PropertyChanged -= OnDatatypePropertyChangedEvent;
            }

            if (disposing)
            {
                if (Datatype?.ParentEditionContext == this)
                {
                    Datatype.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// The cast throws InvalidCastException if the parent is of another type.
        /// </summary>
        private ElementTypeConfigVM ElementType => (ElementTypeConfigVM)ParentEditionContext;

        /// <summary>
        /// The text box has already changed, so the action is only registered and not executed; it
        /// records old and new state for undo.
        /// </summary>
        private void OnNameChangedEvent(
            TextBoxStateManager sender,
            TextBoxStateChangedEventArgs e)
        {
            ActionManager.Register(new UpdateStateAction<TextBoxState>(
                this, NameTBSM, e.OldState, e.NewState,
                "Edit attribute definition name"));

            ProcessNameChange(e.NewState.Text);
        }

        /// <summary>
        /// A rejected name leaves Model.Name unchanged, and the text box keeps the rejected text
        /// while the error is shown.
        /// </summary>
        private void ProcessNameChange(string name)
        {
            if (ValidateName(name))
            {
                Model.Name = name;
                OnPropertyChanged(nameof(ValidatedName));
            }
        }

        /// <summary>
        /// Stores the error, or clears it with null, under the key "NameTBSM".
        /// </summary>
        private bool ValidateName(string name)
        {
            DocumentErrorInfo? errorInfo = GetNameValidationError(name);

            ErrorManager.SetError(nameof(NameTBSM), errorInfo);

            return (errorInfo is null);
        }

        /// <summary>
        /// Checks run in order: empty, then leading or trailing whitespace, then a case-insensitive
        /// clash with another attribute's ValidatedName. For example " Size" fails the whitespace
        /// check, while "size" fails uniqueness if a sibling is named "Size". Text still pending in
        /// a sibling's text box is not compared.
        /// </summary>
        private DocumentErrorInfo? GetNameValidationError(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return new DocumentErrorInfo(ErrorManager, EIssueSeverity.Error,
                    "Attribute definition name cannot be empty",
                    "Name cannot be empty",
                    BringNameIntoView);
            }

            if (name != name.Trim())
            {
                return new DocumentErrorInfo(ErrorManager, EIssueSeverity.Error,
                    "Attribute definition name cannot start or end with spaces",
                    "Name cannot start or end with spaces",
                    BringNameIntoView);
            }

            foreach (var attribute in ElementType.AttributeDefinitions)
            {
                if (attribute != this && 
                    string.Equals(attribute.ValidatedName, name, StringComparison.OrdinalIgnoreCase))
                {
                    return new DocumentErrorInfo(ErrorManager, EIssueSeverity.Error,
                        "Attribute definition name must be unique",
                        "Name must be unique",
                        BringNameIntoView);
                }
            }

            return null;
        }


        /// <summary>
        /// Descriptions are not validated. The undo label uses the name as it stands when the edit
        /// happens.
        /// </summary>
        private void OnDescriptionChangedEvent(
            TextBoxStateManager sender,
            TextBoxStateChangedEventArgs e)
        {
            ActionManager.Register(new UpdateStateAction<TextBoxState>(
                this, DescriptionTBSM, e.OldState, e.NewState,
                "Edit attribute '" + ValidatedName + "' description"));

            ProcessDescriptionChange(e.NewState.Text);
        }

        private void ProcessDescriptionChange(string description)
        {
            Model.Description = description;
        }

        private void BringNameIntoView()
        {
            ParentEditionContext.BringIntoView(this);
            NameSetFocus.Activate();
        }

        private void BringDescriptionIntoView()
        {
            ParentEditionContext.BringIntoView(this);
            DescriptionSetFocus.Activate();
        }

        /// <summary>
        /// The action is registered and executed at once. It captures the current AutoId as the old
        /// value and receives the parent as backfiller only when the parent implements
        /// IAutoIdBackfiller, otherwise null.
        /// </summary>
        private void ApplyAutoIdChange(AutoIdConfiguration newConfiguration)
        {
            ActionManager.RegisterAndDo(new UpdateAutoIdConfigurationAction(
                Model,
                Model.AutoId, 
                newConfiguration,
                ParentEditionContext as IAutoIdBackfiller));
        }

        /// <summary>
        /// Nothing happens when auto-id is off. The change is applied only if the dialog is
        /// confirmed and the pattern or scope actually differs, so an unchanged dialog adds no undo
        /// step.
        /// </summary>
        private void ConfigureAutoId()
        {
            if (Model.AutoId is not { } autoIdConfiguration)
            {
                return;
            }

            var configurationDialog = ServiceProvider.GetGlobalService<IAutoIdConfigurationDialogCreator>()
                                                     .CreateDialog(autoIdConfiguration.Pattern, autoIdConfiguration.Scope);

            if (configurationDialog.ShowDialog() is true &&
                (configurationDialog.Pattern != autoIdConfiguration.Pattern
                 || configurationDialog.Scope != autoIdConfiguration.Scope))
            {
                ApplyAutoIdChange(new AutoIdConfiguration
                {
                    Pattern = configurationDialog.Pattern,
                    Scope = configurationDialog.Scope,
                });
            }
        }

        private void OnFeatureUpdatedEvent(string featureName)
        {
            if (featureName == nameof(IFeatureManager.IsAutoIdConfigurationEnabled))
            {
                OnPropertyChanged(nameof(ShowAutoIdConfiguration));
            }
        }

        /// <summary>
        /// Only the datatype's severity changes are re-raised, so the combined HighestIssueSeverity
        /// above refreshes.
        /// </summary>
        private void OnDatatypePropertyChangedEvent(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(HighestIssueSeverity))
            {
                OnPropertyChanged(nameof(HighestIssueSeverity));
            }
        }

        /// <summary>
        /// A null property name returns early, and the subclass hook is not called for it.
        /// </summary>
        private void OnModelPropertyChangedEvent(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case null:
                    return;

                case nameof(IAttributeDefinition.InitialValueValidationStatus):
                    UpdateInitialValueValidation();
                    break;

                case nameof(IAttributeDefinition.AutoId):
                    OnPropertyChanged(nameof(IsAutoIdEnabled));
                    ConfigureAutoIdCommand.RaiseCanExecuteChanged();
                    break;
            }

            OnModelPropertyChangedEvent(e.PropertyName);
        }

        #endregion // Private methods
    }


    /// <summary>
    /// Base class for Attribute Definition ViewModels for any attribute with a fixed datattype.
    /// </summary>
    /// <typeparam name="TValue">The attribute datatype.</typeparam>
    public abstract class AttributeDefinitionVM<TValue> : AttributeDefinitionVM, IUndoRedoManagedObject
    {
        #region Public properties

        /// <summary>
        /// An equal value returns before the model is written, so no notification is raised for it.
        /// </summary>
        public TValue InitialValue
        {
            get => Model.InitialValue;
            set
            {
                if (object.Equals(InitialValue, value))
                {
                    return;
                }

                if (object.Equals(Model.InitialValue, value))
                {
                    return;
                }

                Model.InitialValue = value;
                OnPropertyChanged(nameof(InitialValue));
            }
        }

        /// <summary>
        /// The property name is ignored, so this object exposes only InitialValue. A restored value
        /// also brings the field into view and focuses it.
        /// </summary>
        object IUndoRedoManagedObject.this[string propertyName]
        {
            get => InitialValue;
            set
            {
                InitialValue = (TValue)value;
                BringInitialValueIntoView();
            }
        }

        #endregion // Public properties

        #region Private constructor

        /// <summary>
        /// The base constructor runs first, so Model and the error manager already exist here. The
        /// label lambda reads Model.Name each time it is called, so it shows the name current at
        /// that moment.
        /// </summary>
        private protected AttributeDefinitionVM(IAttributeDefinition model)
            : base(model)
        {
            m_actionGenerator = new(this, nameof(InitialValue),
                _ => $"Edit attribute '{Model.Name}' initial value");

            UpdateInitialValueValidation();
        }

        #endregion // Private constructor

        #region Private methods

        /// <summary>
        /// Errors are stored under the key "InitialValue".
        /// </summary>
        private protected override void SetInitialValueError(DocumentErrorInfo? errorInfo)
        {
            ErrorManager.SetError(nameof(InitialValue), errorInfo);
        }

        #endregion // Private methods

        #region Protected

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_actionGenerator.Dispose();
            }

            base.Dispose(disposing);
        }

        private readonly ManagedObjectActionGenerator m_actionGenerator;

        #endregion // Protected

        #region Private properties

        /// <summary>
        /// The typed view of the model; the cast throws if the model does not implement the
        /// interface for TValue.
        /// </summary>
        private new IAttributeDefinition<TValue> Model => (IAttributeDefinition<TValue>)base.Model;

        #endregion // Private properties
    }
}
