using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.Models.Issues;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace PelteRa.Models.Common.Attributes.Values.Implementation
{
    /// <summary>
    /// Represents an attribute value with a generic type.
    /// This class extends the base AttributeValue class to provide type-specific functionality for handling attribute values of type TValue.
    /// It includes properties for accessing and modifying the attribute value, as well as validation mechanisms.
    /// </summary>
    [SuppressMessage("Readability", "RCS1110:Declare type inside namespace.", Justification = "Generics")]
    internal abstract class AttributeValue<TValue> : AttributeValue, IAttributeValue<TValue>
    {
        #region Constants

        private protected const string VALUE_TAGNAME = "Value";
        private protected const string VALUE_ATTRNAME = "value";

        #endregion

        private TValue m_value;

        #region Properties
        /// <summary>
        /// Gets or sets the value of the attribute.
        /// </summary>
        /// <remarks>
        /// This property represents the actual value of the attribute.
        /// </remarks>
        public TValue Value
        {
            get => m_value;
            set
            {
                if (Equals(Value, value)) return;
                // m_value is compared with the static Equals, so a null current value of a
                // reference type is handled.
                if (!Equals(m_value, value))
                {
                    m_value = value;
                    // The change is announced under the "Value" tag string, which matches the
                    // property name Value.
                    OnPropertyChanged(VALUE_TAGNAME);

                    ValidateValue();
                }

                OnPropertyChanged(nameof(RawValue));
            }
        }

        /// <summary>
        /// Gets the definition of the attribute.
        /// This property represents the definition associated with the attribute, providing information about its type and initial value.
        /// </summary>
        public new IAttributeDefinition<TValue> Definition => (IAttributeDefinition<TValue>)base.Definition;

        public TValue InitialValue => Definition.InitialValue;

        /// <summary>
        /// Gets the raw value of the attribute.
        /// </summary>
        /// <remarks>
        /// This property provides access to the attribute's value in its raw form, which is not associated with any specific data type.
        /// </remarks>
        internal override object RawValue => Value!;

        #endregion

        #region Constructors
        /// <summary>
        /// Starts from the definition's InitialValue; the cast throws if the definition is not for
        /// TValue.
        /// </summary>
        private protected AttributeValue(IAttributeDefinition definition) : this(definition, ((IAttributeDefinition<TValue>)definition).InitialValue)
        {
        }

        private protected AttributeValue(IAttributeDefinition definition, TValue value) : base(definition)
        {
            m_value = value;
            ValidateValue();

            // An invalid starting value throws with severity Error, so construction, copying and
            // loading all reject such values; warnings are kept in ValueValidationStatus.
            if (ValueValidationStatus?.Severity == EIssueSeverity.Error)
                throw new ArgumentException(ValueValidationStatus.Description, VALUE_ATTRNAME);

            // Unsubscribed in Dispose.
            Definition.PropertyChanged += OnDefinitionPropertyChangedEvent;
        }

        #endregion

        /// <summary>
        /// Subclasses return true when a definition property change requires the current value to
        /// be revalidated.
        /// </summary>
        private protected virtual bool OnDefinitionPropertyChangedEvent(string propertyName)
        {
            return false;
        }

        #region Base class overrides

        protected override void Dispose(bool disposing)
        {
            if (Definition != null)
                Definition.PropertyChanged -= OnDefinitionPropertyChangedEvent;

            base.Dispose(disposing);
        }

        #endregion

        #region Private methods

        private void ValidateValue()
        {
            ValueValidationStatus = Definition.ValidateValue(m_value);
        }

        private void OnDefinitionPropertyChangedEvent(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == null)
                return;

            // InitialValue is read through from the definition, so its change is relayed.
            if (e.PropertyName == nameof(IAttributeDefinition<TValue>.InitialValue))
                OnPropertyChanged(nameof(InitialValue));

            if (OnDefinitionPropertyChangedEvent(e.PropertyName))
                ValidateValue();
        }

        #endregion
    }
}
