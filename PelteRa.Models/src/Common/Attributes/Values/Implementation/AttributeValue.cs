using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.Models.Common.Naming.Implementation;
using PelteRa.Models.Issues;
using System;
using System.Xml.Linq;
using Utilities.DotNet.XML;

namespace PelteRa.Models.Common.Attributes.Values.Implementation
{
    /// <summary>
    /// Abstract class representing a base implementation of an attribute value.
    /// This class provides the basic structure and functionality for attribute values,
    /// including name, type, and value validation status.
    /// </summary>
    internal abstract class AttributeValue : NamedObjectAbstractRO, IAttributeValue
    {
        #region Constants

        private const string NAME_ATTRNAME = "name";

        #endregion

        #region Properties

        public IAttributeDefinition Definition { get; }

        public override string Name => Definition.Name;

        public EAttributeDataType Type => Definition.Type;

        /// <summary>
        /// Gets the raw value of the attribute.
        /// This property provides access to the attribute's value in its raw form.
        /// </summary>
        internal abstract object RawValue { get; }

        /// <summary>
        /// Gets the validation status of the attribute's value.
        /// </summary>
        /// <remarks>
        /// This property indicates whether the attribute's value passes its constraints defined in the associated definition.
        /// </remarks>
        public IIssueInfo? ValueValidationStatus { get => m_valueValidationStatus; private protected set {
                if (Equals(m_valueValidationStatus, value)) return;
                m_valueValidationStatus = value;
                OnPropertyChanged(nameof(ValueValidationStatus));
            } }

        IIssueInfo? m_valueValidationStatus;

        #endregion
        #region CreateLoadAndDuplicate methods

        /// <summary>
        /// Maps each data type to its concrete value class starting from the definition's initial
        /// value; any type not listed throws NotSupportedException.
        /// </summary>
        internal static AttributeValue CreateNew(IAttributeDefinition definition)
        {
            return definition.Type switch
            {
                EAttributeDataType.Integer => new IntegerAttributeValue(definition),
                EAttributeDataType.Real => new RealAttributeValue(definition),
                EAttributeDataType.PlainText => new PlainTextAttributeValue(definition),
                EAttributeDataType.RichText => new RichTextAttributeValue(definition),
                EAttributeDataType.Selection => new SelectionAttributeValue(definition),
                EAttributeDataType.Boolean => new BooleanAttributeValue(definition),
                EAttributeDataType.DateTime => new DateTimeAttributeValue(definition),
                EAttributeDataType.Computed => new ComputedAttributeValue(definition),
                _ => throw new NotSupportedException($"Unsupported attribute type '{definition.Type}'"),
            };
        }

        /// <summary>
        /// Copies by matching the concrete runtime class, so a value of any other IAttributeValue
        /// implementation throws.
        /// </summary>
        internal static AttributeValue Duplicate(IAttributeValue value)
        {
            return value switch
            {
                IntegerAttributeValue v => new IntegerAttributeValue(v),
                RealAttributeValue v => new RealAttributeValue(v),
                PlainTextAttributeValue v => new PlainTextAttributeValue(v),
                RichTextAttributeValue v => new RichTextAttributeValue(v),
                SelectionAttributeValue v => new SelectionAttributeValue(v),
                BooleanAttributeValue v => new BooleanAttributeValue(v),
                DateTimeAttributeValue v => new DateTimeAttributeValue(v),
                ComputedAttributeValue v => new ComputedAttributeValue(v),
                _ => throw new NotSupportedException($"Unsupported attribute type '{value.Definition.Type}'"),
            };
        }

        /// <summary>
        /// Loads an attribute value from an XML element, using the provided definition provider to determine the specific type of attribute value.
        /// </summary>
        /// <param name="sourceElement">The XML element containing the attribute value data.</param>
        /// <param name="definitionProvider">The attribute definition provider used to retrieve the corresponding attribute definition.</param>
        /// <returns>A new instance of <see cref="AttributeValue"/> loaded from the XML element.</returns>
        /// <exception cref="XmlFileProcessingException">Thrown when the attribute definition is not found.</exception>
        internal static AttributeValue LoadFrom(XElement sourceElement, IAttributeDefinitionProvider definitionProvider)
        {
            // The saved "name" attribute selects the definition, and the definition's type, not
            // the XML, decides which value class is built.
            string definitionName = sourceElement.MandatoryAttribute(NAME_ATTRNAME);
            IAttributeDefinition? definition = definitionProvider.GetAttributeDefinition(definitionName);

            if (definition == null)
                throw new XmlFileProcessingException("Attribute definition '" + definitionName + "' not found", sourceElement);

            return definition.Type switch
            {
                EAttributeDataType.Integer => new IntegerAttributeValue(sourceElement, definition),
                EAttributeDataType.Real => new RealAttributeValue(sourceElement, definition),
                EAttributeDataType.PlainText => new PlainTextAttributeValue(sourceElement, definition),
                EAttributeDataType.RichText => new RichTextAttributeValue(sourceElement, definition),
                EAttributeDataType.Selection => new SelectionAttributeValue(sourceElement, definition),
                EAttributeDataType.Boolean => new BooleanAttributeValue(sourceElement, definition),
                EAttributeDataType.DateTime => new DateTimeAttributeValue(sourceElement, definition),
                EAttributeDataType.Computed => new ComputedAttributeValue(sourceElement, definition),
                _ => throw new NotSupportedException($"Unsupported attribute type '{definition.Type}'"),
            };
        }

        #endregion

        internal virtual void SaveTo(XElement targetElement)
        {
            // Only the name is written here; subclasses add their value after calling this.
            targetElement.SetAttributeValue(NAME_ATTRNAME, Name);
        }
        private protected AttributeValue(IAttributeDefinition definition) : base()
        {
            Definition = definition;
        }

        #region Base class overrides

        protected override string TraceInfo => "Name: " + Definition.Name + ", " + base.TraceInfo;

        #endregion
    }
}
