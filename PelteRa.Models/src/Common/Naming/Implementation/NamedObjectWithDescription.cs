/*
 * Extends the XML-backed name with an optional free-text description stored as a child Description
 * element. Loading reads the name through the base constructor, then the description text, which
 * is null when the child is absent. Saving writes the name attribute first and appends a
 * Description child only when the text is non-empty. A null description and an empty one are
 * therefore both saved as no element, and both load back as null.
 */
using System.Xml.Linq;
using Utilities.DotNet.XML;


namespace PelteRa.Models.Common.Naming.Implementation
{
    /// <summary>
    /// A minimal <see cref="INamedObjectWithDescriptionRW"/> implementation.
    /// Offers support for serialization of the <see cref="NamedObject.Name"/> and
    /// <see cref="Description"/> members to an <see cref="XElement"/>, and related
    /// initialization.
    /// </summary>
    internal class NamedObjectWithDescription : NamedObject, INamedObjectWithDescriptionRW
    {
        #region Structural constants

        private const string DESCRIPTION_TAGNAME = "Description";

        #endregion

        #region Construction

        public NamedObjectWithDescription(string name, string? description = null,
            bool isNameOptional = false) :
            base(name, isNameOptional)
        {
            Description = description;
        }

        public NamedObjectWithDescription(XElement sourceXElement, bool isNameOptional = false) :
            base(sourceXElement, isNameOptional)
        {
            Description = sourceXElement.OptionalUniqueElementText(DESCRIPTION_TAGNAME, (string?)null
                );
        }

        #endregion


        #region INamedObjectWithDescription implementation

        /// <inheritdoc/>
        public string? Description
        {
            get
            {
                return
                    m_description;
            }
            set
            {
                // Ordinal comparison turns an equal assignment into a no-op, so no notification is
                // raised.
                if (string.Equals(m_description, value, StringComparison.Ordinal))
                    return;

                // The tag name constant "Description" equals the property name, so listeners
                // receive the right property name.
                SetProperty(ref m_description, value, DESCRIPTION_TAGNAME);
            }
        }

        #endregion

        #region Overrides
        internal override void SaveTo( XElement targetXElement)
        {
            // The name attribute is set before the Description child is appended.
            base.SaveTo(targetXElement);
            // omitting description if it's null or empty
            if (!String.IsNullOrEmpty(Description))
            {
                targetXElement.Add(new XElement(DESCRIPTION_TAGNAME, Description));
            }
        }
        #endregion


        #region Data

        private string? m_description;

        #endregion
    }
}
