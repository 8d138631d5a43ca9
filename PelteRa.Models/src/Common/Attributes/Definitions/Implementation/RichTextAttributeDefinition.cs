/*
 * Defines a rich-text attribute whose initial value is a RichTextSection and which can be marked
 * as main content. The initial value is loaded from an InitialValue child element or, when that is
 * absent, starts as an empty section. It is saved only when it has at least one block.
 */
using System.Xml.Linq;

using Utilities.DotNet.XML;

using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Elements;
using PelteRa.Models.Common.RichText;

namespace PelteRa.Models.Common.Attributes.Definitions.Implementation
{
    internal sealed class RichTextAttributeDefinition : AttributeDefinition< RichTextSection >
                                                      , IRichTextAttributeDefinition
    {
        /// <summary>
        /// Local flag behind IsMainContent; assigning the value it already holds raises no change.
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

        /// <summary>
        /// A new empty section is created for each definition, so definitions built this way do not
        /// share one initial-value instance.
        /// </summary>
        internal RichTextAttributeDefinition( string            name
                                            , string            description
                                            , IAttributeDatatype datatype
                                            , IElementType      owner )
        : base( name, description, datatype, owner, new RichTextSection() )
        {
        }

        internal RichTextAttributeDefinition( XElement                         sourceXElement
                                            , ISharedAttributeDatatypeProvider datatypeProvider
                                            , IElementType                     owner )
        : base( sourceXElement,
                EAttributeDataType.RichText,
                datatypeProvider,
                owner,
                LoadInitialValueFrom )
        {
        }

        internal override void SaveTo( XElement targetElement )
        {
            base.SaveTo( targetElement );
            // An initial value with no blocks is skipped; loading then finds no element and
            // creates an empty section again.
            if (InitialValue.Blocks.Count > 0)
            {
                var initialValueXElement = new XElement( INITIAL_VALUE_TAGNAME );
                targetElement.Add( initialValueXElement );

                // CompactContents is called on the held initial value right before its contents
                // are written.
                InitialValue.CompactContents();
                InitialValue.SaveTo( initialValueXElement );
            }
        }

        private static RichTextSection LoadInitialValueFrom( XElement           sourceElement
                                                           , IAttributeDatatype datatype )
        {
            // Unlike the plain-text loader, no legacy element name is read here, and the whole
            // element is passed to the RichTextSection constructor.
            var initialValueXElement = sourceElement.OptionalUniqueElement( INITIAL_VALUE_TAGNAME );

            return initialValueXElement != null
                       ? new (initialValueXElement)
                       : new ();
        }
    }
}
