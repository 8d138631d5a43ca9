using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Values;
using PelteRa.Models.Common.Elements;
using PelteRa.Models.Common.Naming;
using PelteRa.Models.Issues;
using PelteRa.ViewModels.Common.EditionContexts;
using PelteRa.ViewModels.Common.Errors;
using PelteRa.ViewModels.Services.Documents;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Utilities.DotNet.WPF.Common;

namespace PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.AttributeValues;

/// <summary>
/// Defines a value view model for a structured document item element attribute
/// </summary>
public abstract class AttributeValueVM : NestedEditionContextWithValidation
	{
	#region Creator

	/// <summary>
	/// Creates a matching attribute value view model for a document item element attribute value model
	/// </summary>
	/// <param name="model">Underlying model</param>
	/// <param name="owner">Owner structured document item view model</param>
	/// <returns>Associated attribute value view model</returns>
	internal static AttributeValueVM Create(IAttributeValue model, StructuredDocumentItemVM owner)
		{
		// Selection splits on IsMultiSelection so one data type maps to two editors; an unknown
		// type throws rather than yielding a view model that cannot render.
		AttributeValueVM result = model.Type switch
			{
			EAttributeDataType.Integer => new IntegerAttributeValueVM((IIntegerAttributeValue)model),
			EAttributeDataType.Real => new RealAttributeValueVM((IRealAttributeValue)model),
			EAttributeDataType.PlainText => new PlainTextAttributeValueVM((IPlainTextAttributeValue)model),
			EAttributeDataType.RichText => new RichTextAttributeValueVM((IRichTextAttributeValue)model),
			EAttributeDataType.Selection => ((ISelectionAttributeValue)model).Value.IsMultiSelection ? new MultiSelectionAttributeValueVM((ISelectionAttributeValue)model) : new SingleSelectionAttributeValueVM((ISelectionAttributeValue)model),
			EAttributeDataType.Boolean => new BooleanAttributeValueVM((IBooleanAttributeValue)model),
			EAttributeDataType.DateTime => new DateTimeAttributeValueVM((IDateTimeAttributeValue)model),
			EAttributeDataType.Computed => new ComputedAttributeValueVM((IComputedAttributeValue)model, owner),
			_ => throw new ArgumentException($"Unexpected Attribute type '{model.Type}'")
			};

		// The parent is set only after construction, so constructors cannot rely on
		// ParentEditionContext; the computed variant takes the owner explicitly for that reason.
		result.ParentEditionContext = owner;
		return result;
		}

	#endregion

	#region Fields

	/// <summary>
	/// -1 means no current find occurrence; any other value is an index into GetSearchText().
	/// </summary>
	private int m_currentFindOccurrence = -1;

	#endregion

	#region Properties

	/// <summary>
	/// Gets the tracing information describing this instance
	/// </summary>
	protected override string TraceInfo => $"Name: {Name}, {base.TraceInfo}";

	/// <summary>
	/// Delegate trigger used to notify that the value should be given focus
	/// </summary>
	public DelegateTrigger ValueSetFocus { get; } = new DelegateTrigger();

	/// <summary>
	/// Gets the attribute value name
	/// </summary>
	public string Name => Model.Name;

	/// <summary>
	/// Gets or sets the index in GetSearchText() of the text run the user selected for their most recent Find
	/// occurrence in this attribute, or -1 when this attribute has no recorded current occurrence. The cell rendering reads it to draw the most recent find occurrence with the emphasized highlight and all others in the
	/// viewport with the standard background highlight.
	/// </summary>
	public int CurrentFindOccurrence
		{
		get => m_currentFindOccurrence;
		internal set
			{
			// Skipping equal values avoids redundant change notifications that would redraw every
			// highlighted cell.
			if (m_currentFindOccurrence == value)
				{
				return;
				}

			m_currentFindOccurrence = value;

			OnPropertyChanged();
			}
		}

	/// <summary>
	/// Defines a value indicating whether the user can edit the attribute's value
	/// </summary>
	public bool IsValueEditable => IsEditingEnabled && !IsAutomaticIdentifier;

	/// <summary>
	/// Defines a value indicating whether the attribute is an automatic identifier, whose value is computed by the
	/// document and cannot be edited
	/// </summary>
	public bool IsAutomaticIdentifier => Model.Definition.AutoId is not null;

	/// <summary>
	/// Gets the attribute value model
	/// </summary>
	private protected IAttributeValue Model
		{
		get;
		}

	#endregion

	#region Construction

	/// <summary>
	/// Initializes a new instance of the AttributeValueVM class
	/// </summary>
	/// <param name="model">Underlying model</param>
	private protected AttributeValueVM(IAttributeValue model)
		{
		Model = model;

		// subscribe to events
		Model.PropertyChanged += OnModelPropertyChangedEvent;
		// Definition changes are tracked separately because AutoId lives on the definition, not on
		// the value.
		Model.Definition.PropertyChanged += OnDefinitionPropertyChangedEvent;
		}

	#endregion

	#region Methods

	/// <summary>
	/// Called when the parent edition context has been updated so that the editability is refreshed
	/// </summary>
	public override void OnParentEditionContextUpdated()
		{
		base.OnParentEditionContextUpdated();

		// Editability depends on the parent's editing state, so bindings must re-read it whenever
		// that state changes.
		OnPropertyChanged(nameof(IsValueEditable));
		}

	/// <summary>
	/// Gets the displayed value as plain text for use as a helper for DocumentItem tooltips or to get clipboard versions
	/// when no composed copy is available (or applicable)
	/// </summary>
	/// <returns>The text value of the attribute value or null if this is not applicable</returns>
	internal virtual string? GetPlainText()
		{
		return null;
		}

	/// <summary>
	/// Gets the displayed value as plain text for use by the semantic Find operation, which can be optimized independently of the
	/// copy/paste representation
	/// </summary>
	/// <returns>The text the semantic Find operation matches against, or null if this is not applicable</returns>
	internal virtual string? GetSearchText()
		{
		return GetPlainText();
		}

	/// <summary>
	/// Builds the inline completion context for this attribute's inline editor, or null when there are no inline editor completions to offer
	/// </summary>
	/// <param name="prefix">State of the current completion prefix</param>
	/// <returns>The built completion context or null for none provided</returns>
	protected InlineCompletionContext? BuildCompletionContextCore(string prefix)
		{
		// Without an owning item there are no neighbouring items to draw hints from, so no
		// completion is offered.
		StructuredDocumentItemVM? owner = ParentEditionContext as StructuredDocumentItemVM;
		if (owner is null)
			{
			return null;
			}

		List<string> siblings = [];
		StructuredDocumentItemContainerVM? container = owner.Parent;
		if (container is not null)
			{
			foreach (var item in container.Items)
				{
				// The edited item itself is skipped so its own partial text is never offered back
				// as a hint.
				if (!ReferenceEquals(item, owner))
					{
					// Items lacking this attribute, or whose value has no plain text, contribute
					// nothing.
					string? value = item[Name]?.GetPlainText();
					if (string.IsNullOrWhiteSpace(value) == false)
						{
						siblings.Add(value.Trim());
						}
					}
				}
			}

		// Only the last five non-blank values are kept, the ones nearest the end of the container;
		// with eight siblings, indices 3 to 7 survive.
		if (siblings.Count > 5)
			{
			siblings = siblings.GetRange(siblings.Count - 5, 5);
			}

		return new InlineCompletionContext(owner.ItemTypeName, Name, siblings, prefix);
		}

	/// <summary>
	/// Called when the underlying model notifies that one of its properties has changed
	/// </summary>
	/// <param name="propertyName">Name of the notified property</param>
	private protected virtual void OnModelPropertyChangedEvent(string propertyName)
		{
		}

	/// <summary>
	/// Updates the validation reported on the attribute value based on the underlying model's current value validation status
	/// </summary>
	private protected void UpdateValueValidation()
		{
		DocumentErrorInfo? errorInfo = null;

		// A null status clears any previous error, because SetValueError is still called with
		// null.
		IIssueInfo? issue = Model.ValueValidationStatus;
		if (issue is not null)
			{
			errorInfo = new DocumentErrorInfo(ErrorManager, issue.Severity, $"Invalid value for attribute '{Model.Name}'", issue.Description, BringValueIntoView, issue.Description, null);
			}

		SetValueError(errorInfo);
		}

	/// <summary>
	/// Brings the view containing the attribute value into view and gives the value focus
	/// </summary>
	private protected void BringValueIntoView()
		{
		// Requires a parent context; calling before Create assigns one throws.
		ParentEditionContext!.BringIntoView(this);
		ValueSetFocus.Activate();
		}

	/// <summary>
	/// Specifies the error associated with the attribute value
	/// </summary>
	/// <param name="errorInfo">Error information describing the error</param>
	private protected abstract void SetValueError(DocumentErrorInfo? errorInfo);

	/// <summary>
	/// Disposes all resources held the instance when called from <see cref="IDisposable.Dispose()"/>
	/// </summary>
	/// <param name="disposing">Flag indicating whether or not the object is being explicitly disposed</param>
	protected override void Dispose(bool disposing)
		{
		// unsubscribe from model events
		Model.PropertyChanged -= OnModelPropertyChangedEvent;
		// Must mirror the constructor subscriptions exactly, or the models keep this instance
		// alive after disposal.
		Model.Definition.PropertyChanged -= OnDefinitionPropertyChangedEvent;

		base.Dispose(disposing);
		}

	private void OnDefinitionPropertyChangedEvent(object? sender, PropertyChangedEventArgs e)
		{
		if (e.PropertyName == nameof(IAttributeValue.Definition.AutoId))
			{
			OnPropertyChanged(nameof(IsAutomaticIdentifier));
			OnPropertyChanged(nameof(IsValueEditable));
			}
		}

	private void OnModelPropertyChangedEvent(object? sender, PropertyChangedEventArgs e)
		{
		// A null property name carries nothing to route on, so it is ignored here rather than
		// forcing a full refresh.
		if (e.PropertyName is null)
			{
			return;
			}

		if (e.PropertyName == nameof(IAttributeValue.ValueValidationStatus))
			{
			UpdateValueValidation();
			}

		// Derived classes see every named change, including ValueValidationStatus after validation
		// has been refreshed.
		OnModelPropertyChangedEvent(e.PropertyName!);
		}

	#endregion
	}

/// <summary>
/// Defines a strongly-typed value view model for a structured document item element attribute
/// </summary>
/// <typeparam name="TValue">Attribute value type. Only types supported by <see cref="IAttributeValue{TValue}"/> are supported</typeparam>
public abstract class AttributeValueVM<TValue> : AttributeValueVM, Utilities.DotNet.UndoRedo.Generators.IUndoRedoManagedObject
	{
	#region Fields

	private readonly Utilities.DotNet.UndoRedo.Generators.ManagedObjectActionGenerator m_actionGenerator;

	#endregion

	#region Properties

	/// <summary>
	/// Gets or sets the value's current value
	/// </summary>
	public TValue Value
		{
		get => Model.Value;
		set
			{
			// Equals is static object.Equals here, so it handles null on either side before the
			// model is touched.
			if (Equals(Value, value))
				{
				return;
				}

			// bypass defered Undo/Redo if nothing really changed
			if (Equals(Model.Value, value))
				{ return; }

			// The model setter is what the action generator observes, so this single assignment
			// becomes one undoable edit.
			Model.Value = value;

			OnPropertyChanged();
			}
		}

	/// <summary>
	/// Gets the value's original value (since creation or after an Undo/Redo)
	/// </summary>
	public TValue InitialValue => Model.InitialValue;

	/// <summary>
	/// Gets the attribute value model
	/// </summary>
	private new IAttributeValue<TValue> Model => (IAttributeValue<TValue>)base.Model;

	#endregion

	#region Construction

	/// <summary>
	/// Initializes a new instance of the AttributeValueVM class
	/// </summary>
	/// <param name="model">Underlying model</param>
	private protected AttributeValueVM(IAttributeValue<TValue> model)
		: base(model)
		{
		// The description is built lazily, so a renamed attribute shows its current name in the
		// undo list.
		m_actionGenerator = new (this, nameof(Value), x => $"Edit attribute '{Name}' value");

		// Runs after the generator exists so an initially invalid value is reported as soon as the
		// cell appears.
		UpdateValueValidation();
		}

	#endregion

	#region Methods

	/// <summary>
	/// Specifies the error associated with the attribute value
	/// </summary>
	/// <param name="errorInfo">Error information describing the error</param>
	private protected override void SetValueError(DocumentErrorInfo? errorInfo)
		{
		// specify error on value
		ErrorManager.SetError(nameof(Value), errorInfo);
		}

	#endregion

	#region IUndoRedoManagedObject implementation

	object? Utilities.DotNet.UndoRedo.Generators.IUndoRedoManagedObject.this[string propertyName]
		{
		get => Value;
		set
			{
			// Undo and redo go through Value, keeping change notification, then scroll to and
			// focus the restored cell.
			Value = (TValue)value!;

			BringValueIntoView();
			}
		}

	#endregion

	#region Disposable interface

	/// <summary>
	/// Disposes all resources held the instance when called from <see cref="IDisposable.Dispose()"/>
	/// </summary>
	/// <param name="disposing">Flag indicating whether or not the object is being explicitly disposed</param>
	protected override void Dispose(bool disposing)
		{
		// cleanup managed resources only when explicitly disposing
		if (disposing)
			{
			// Disposed only on explicit disposal; the finaliser path leaves managed objects alone.
			m_actionGenerator.Dispose();
			}

		base.Dispose(disposing);
		}

	#endregion
	}
