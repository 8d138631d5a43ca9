using System.Xml.Linq;
using PelteRa.Models.Common.Attributes.Definitions;
using Utilities.DotNet.XML;

namespace PelteRa.Models.Common.Attributes.Values.Implementation
{
    /// <summary>
    /// Represents an attribute value of type boolean.
    /// This class provides methods to create, load, and save boolean attribute values, as well as access their definition and value.
    /// </summary>
    internal sealed class BooleanAttributeValue : AttributeValue<bool>, IBooleanAttributeValue
    {
        #region Properties

        /// <summary>
        /// Gets the definition of the boolean attribute.
        /// This property provides access to the definition associated with the boolean attribute value.
        /// </summary>
        public new IBooleanAttributeDefinition Definition => (IBooleanAttributeDefinition)base.Definition;

        #endregion

        #region Constructors

        internal BooleanAttributeValue(IAttributeDefinition definition) :
            base(definition)
        {
        }

        internal BooleanAttributeValue(BooleanAttributeValue other)
            : base(other.Definition, other.Value)
        {
        }

        internal BooleanAttributeValue(XElement sourceElement, IAttributeDefinition definition)
            : base(definition, LoadValueFrom(sourceElement))
        {
        }

        #endregion

        internal override void SaveTo(XElement targetElement)
        {
            base.SaveTo(targetElement);
            // Written as the "value" attribute, which LoadValueFrom reads back as mandatory.
            targetElement.SetAttributeValue(VALUE_ATTRNAME, Value);
        }

        private static bool LoadValueFrom(XElement sourceElement) => sourceElement.MandatoryAttributeBool(VALUE_ATTRNAME);
    }
}
