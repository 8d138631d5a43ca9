/*
 * Defines a plain-text attribute, one of the kinds that can be flagged as main content, with a
 * maximum length taken from its datatype config. The initial value is stored as the text of an
 * InitialValue child element, read with the legacy element name as fallback, and written only when
 * non-empty. A MaxLength change in the config is re-raised here and triggers revalidation of the
 * initial value.
 */
using System.Xml.Linq;

using Utilities.DotNet.XML;

using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Elements;

namespace PelteRa.Models.Common.Attributes.Definitions.Implementation
{
    internal sealed class PlainTextAttributeDefinition : AttributeDefinition< string >
                                                       , IPlainTextAttributeDefinition
    {
        /// <summary>
        /// Local flag behind the overridable IsMainContent; assigning the value it already holds
        /// raises nothing.
        /// </summary>
        private bool m_isMainContent;

        public override bool IsMainContent
        {
            get => m_isMainContent;
            set
            {
                if (m_isMainContent == value)
                    return;

                m_isMainContent = value;
                OnPropertyChanged( nameof( IsMainContent ) );
            }
        }

        public new IPlainTextAttributeDatatypeConfig DatatypeConfig => (IPlainTextAttributeDatatypeConfig) Datatype.Config;

        public int MaxLength => DatatypeConfig.MaxLength;

        /// <summary>
        /// Starts from an empty string rather than null, matching what the loader returns when no
        /// element exists.
        /// </summary>
        internal PlainTextAttributeDefinition( string            name
                                             , string            description
                                             , IAttributeDatatype datatype
                                             , IElementType      owner )
        : base( name, description, datatype, owner, string.Empty )
        {
        }

        internal PlainTextAttributeDefinition( XElement                         sourceXElement
                                             , ISharedAttributeDatatypeProvider datatypeProvider
                                             , IElementType                     owner )
        : base( sourceXElement,
                EAttributeDataType.PlainText,
                datatypeProvider,
                owner,
                LoadInitialValueFrom )
        {
        }

        internal override void SaveTo( XElement targetElement )
        {
            base.SaveTo( targetElement );
            // Null and empty values are both skipped, and loading a missing element gives
            // string.Empty, so an empty value reads back as empty.
            if (!string.IsNullOrEmpty( InitialValue ))
                targetElement.Add( new XElement( INITIAL_VALUE_TAGNAME, InitialValue ) );
        }

        private protected override bool OnDatatypePropertyChangedEvent( string   propertyName
                                                                      , object oldValue
                                                                      , object newValue )
        {
            switch (propertyName)
            {
                // Returning true revalidates the initial value against the new length; example:
                // lowering MaxLength to 3 with initial value "abcd" updates the validation status
                // instead of throwing.
                case nameof( MaxLength ):
                    OnPropertyChanged( oldValue, newValue, nameof( MaxLength ) );
                    return true;

                default:
                    return false;
            }
        }

        private static string LoadInitialValueFrom( XElement           sourceElement
                                                  , IAttributeDatatype datatype )
        {
            // The current element name is tried first; the legacy name is read only when no
            // current element is found.
            var initialValueXElement = sourceElement.OptionalUniqueElement( INITIAL_VALUE_TAGNAME );
            if (initialValueXElement == null)
                initialValueXElement = sourceElement.OptionalUniqueElement( INITIAL_VALUE_TAGNAME_LEGACY );

            if (initialValueXElement != null)
            {
                // Child elements are rejected because only the element's text is taken as the
                // value.
                if (initialValueXElement.HasElements)
                    throw new XmlFileProcessingException( "The XML element for plain text value has child elements.",
                                                          initialValueXElement );

                // Value is the concatenated text content of the element, which here is just its
                // own text since it has no child elements.
                return initialValueXElement.Value;
            }

            return string.Empty;
        }
    }
}
