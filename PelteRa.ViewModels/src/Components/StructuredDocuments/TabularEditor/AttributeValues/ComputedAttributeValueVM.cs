using PelteRa.Models.Common.Attributes.Computed;
using PelteRa.Models.Common.Attributes.Values;
using PelteRa.Models.Common.Elements;
using PelteRa.Models.Common.Naming;
using PelteRa.ViewModels.Common.Errors;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;

namespace PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.AttributeValues;

/// <summary>
/// Defines a value view model for a structured document item element attribute representing a computed value.
/// Unlike the other attribute value view models this is read-only: the value is derived from a formula over sibling attributes
/// of the same document item and is not user-editable
/// </summary>
public sealed class ComputedAttributeValueVM : AttributeValueVM
	{
	#region Fields

	/// <summary>
	/// Shown for any failed evaluation; a blank expression shows an empty string instead, so the
	/// two states stay distinct.
	/// </summary>
	private const string ERROR_TEXT = "#ERR";
	/// <summary>
	/// G6 keeps six significant digits, so 1234567 displays as 1.23457E+06 and 1/3 as 0.333333.
	/// </summary>
	private const string DISPLAY_FORMAT = "G6";

	private readonly StructuredDocumentItemVM m_owner;

	private string m_displayText = string.Empty;
	private double? m_value;

	private readonly List<IAttributeValue> m_subscribedSiblings = [];

	#endregion

	#region Properties

	/// <summary>
	/// Gets the text displayed for the computed value; an empty string while the value is blank and <see cref="ERROR_TEXT"/> when the
	/// value cannot be computed (divide by zero, bad reference, syntax error, non-numeric operand)
	/// </summary>
	public string DisplayText
		{
		get => m_displayText;
		private set
			{
			if (string.Equals(m_displayText, value, StringComparison.Ordinal))
				{
				return;
				}

			m_displayText = value;

			OnPropertyChanged();
			}
		}

	/// <summary>
	/// Gets the computed value, or null when the value is blank or cannot be computed
	/// </summary>
	public double? Value
		{
		get => m_value;
		private set
			{
			if (Nullable.Equals(m_value, value))
				{
				return;
				}

			m_value = value;

			OnPropertyChanged();
			}
		}

	/// <summary>
	/// Gets the expression the value is derived from
	/// </summary>
	public string Expression => ComputedModel.Expression;

	/// <summary>
	/// Gets the computed attribute value model
	/// </summary>
	private IComputedAttributeValue ComputedModel => (IComputedAttributeValue)Model;

	#endregion

	#region Construction

	/// <summary>
	/// Initializes a new instance of the ComputedAttributeValueVM class
	/// </summary>
	/// <param name="model">Underlying model</param>
	/// <param name="owner">Owner structured document item view model supplying sibling attribute values</param>
	internal ComputedAttributeValueVM(IComputedAttributeValue model, StructuredDocumentItemVM owner)
		: base(model)
		{
		m_owner = owner;

		// recompute when the owner's attribute collection changes, eg when an attribute value is added or removed
		m_owner.ModelDocumentItem.AttributeValues.CollectionChanged += OnItemAttributesChangedEvent;
		// Siblings are subscribed before the first Recompute so that no later change is missed.
		SubscribeSiblings();

		Recompute();
		UpdateValueValidation();
		}

	#endregion

	#region Methods

	/// <summary>
	/// Recomputes the value from the current expression and sibling attribute values
	/// </summary>
	public void ForceRecompute()
		{
		Recompute();
		UpdateValueValidation();
		}

	/// <summary>
	/// Computes the value From the current expression
	/// </summary>
	private void Recompute()
		{
		string? expression = ComputedModel.Expression;
		if (string.IsNullOrWhiteSpace(expression))
			{
			ShowBlank();
			// The stored result is cleared as well, so a stale value does not outlive its removed
			// expression.
			ComputedModel.ClearComputedResult();
			return;
			}

		// The source is rebuilt on every evaluation so it always reflects the current attribute
		// set and values.
		var source = new ItemValueSource(m_owner.ModelDocumentItem.AttributeValues);
		// The own name is passed so the evaluator can detect a formula that refers to itself.
		var result = ComputedAttributeEvaluator.Evaluate(expression, Model.Name, source);

		if (result.IsSuccess)
			{
			ShowValue(result.Value);
			}
		else
			{
			ShowError();
			}

		// The model receives failures too, which drives ValueValidationStatus and thus the error
		// shown on the cell.
		ComputedModel.UpdateComputedResult(result);
		}

	/// <summary>
	/// Sets the view to display a computed value
	/// </summary>
	/// <param name="value">Computed value to show</param>
	private void ShowValue(double value)
		{
		Value = value;
		DisplayText = value.ToString(DISPLAY_FORMAT, CultureInfo.CurrentCulture);
		}

	/// <summary>
	/// Sets the view to display a blank
	/// </summary>
	private void ShowBlank()
		{
		Value = null;
		DisplayText = string.Empty;
		}

	/// <summary>
	/// Sets the view to display a computation error
	/// </summary>
	private void ShowError()
		{
		Value = null;
		DisplayText = ERROR_TEXT;
		}

	/// <summary>
	/// Subscribes to value changes of the owner's sibling attribute values
	/// </summary>
	private void SubscribeSiblings()
		{
		foreach (var sibling in m_owner.ModelDocumentItem.AttributeValues)
			{
			// This instance is excluded so that its own result updates do not trigger a recompute
			// loop.
			if (!ReferenceEquals(sibling, Model))
				{
				sibling.PropertyChanged += OnSiblingPropertyChangedEvent;
				m_subscribedSiblings.Add(sibling);
				}
			}
		}

	/// <summary>
	/// Unsubscribes from value changes of the subscribed sibling attribute values
	/// </summary>
	private void UnsubscribeSiblings()
		{
		foreach (var sibling in m_subscribedSiblings)
			{
			sibling.PropertyChanged -= OnSiblingPropertyChangedEvent;
			}

		m_subscribedSiblings.Clear();
		}

	/// <summary>
	/// Called when one of the subscribed sibling attribute values has changed so that the value can be recomputed
	/// </summary>
	private void OnSiblingPropertyChangedEvent(object? sender, PropertyChangedEventArgs e)
		{
		if (e.PropertyName is null)
			{
			return;
			}

		// Any named sibling property change triggers a recompute, not just value changes, because
		// the formula may read any of them.
		Recompute();
		}

	/// <summary>
	/// Called when the owner's attribute value collection has changed so that the sibling subscriptions can be refreshed and the
	/// value recomputed
	/// </summary>
	private void OnItemAttributesChangedEvent(object? sender, NotifyCollectionChangedEventArgs e)
		{
		// Resubscribing from scratch handles adds, removes and resets alike without inspecting the
		// event arguments.
		UnsubscribeSiblings();
		SubscribeSiblings();

		Recompute();
		}

	/// <summary>
	/// Specifies the error associated with the attribute value
	/// </summary>
	private protected override void SetValueError(DocumentErrorInfo? errorInfo)
		{
		// specify error on value
		ErrorManager.SetError(nameof(Value), errorInfo);
		}

	/// <summary>
	/// Called when the underlying model notifies that one of its properties has changed
	/// </summary>
	/// <param name="propertyName">Name of the notified property</param>
	private protected override void OnModelPropertyChangedEvent(string propertyName)
		{
		if (propertyName == nameof(IComputedAttributeValue.Expression))
			{
			Recompute();
			}
		}

	/// <summary>
	/// Disposes all resources held the instance when called from <see cref="IDisposable.Dispose()"/>
	/// </summary>
	/// <param name="disposing">Flag indicating whether or not the object is being explicitly disposed</param>
	protected override void Dispose(bool disposing)
		{
		// Guarded so disposal still completes if the owner's document item is gone.
		if (m_owner?.ModelDocumentItem is not null)
			{
			m_owner.ModelDocumentItem.AttributeValues.CollectionChanged -= OnItemAttributesChangedEvent;
			}

		UnsubscribeSiblings();

		base.Dispose(disposing);
		}

	#endregion

	#region Nested types

	/// <summary>
	/// Exposes a document item's attribute values as a computed value source
	/// </summary>
	private sealed class ItemValueSource : IComputedValueSource
		{
		private readonly Dictionary<string, IAttributeValue> m_valuesByName;

		public ItemValueSource(IEnumerable<IAttributeValue> values)
			{
			// Lookups ignore case, so a formula may write Mass or MASS; when names collide only in
			// case, the last one wins.
			m_valuesByName = new(StringComparer.OrdinalIgnoreCase);
			foreach (var value in values)
				{
				m_valuesByName[value.Name] = value;
				}
			}

		public ComputedAttributeInfo? Find(string name)
			{
			if (!m_valuesByName.TryGetValue(name, out var model))
				{
				return null;
				}

			return model switch
				{
				IComputedAttributeValue nested => ComputedAttributeInfo.Computed(nested.Expression),
				IRealAttributeValue real => ComputedAttributeInfo.Numeric(real.Value),
				IIntegerAttributeValue integer => ComputedAttributeInfo.Numeric(integer.Value),
				IPlainTextAttributeValue text => SiNumberParser.TryParse(text.Value, out var number) ? ComputedAttributeInfo.Numeric(number) : ComputedAttributeInfo.NonNumeric(text.Value),
				_ => ComputedAttributeInfo.NonNumeric(null)
				};
			}
		}

	#endregion
	}
