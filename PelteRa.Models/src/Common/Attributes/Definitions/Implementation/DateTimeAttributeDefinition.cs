/*
 * Defines a date/time attribute whose initial value starts as DateTimeAttributeFormat.Unset.
 * Loading parses the initial-value attribute with DateTimeAttributeFormat and fails on text it
 * cannot parse. Saving writes the value in the same format only when the helper reports it as set,
 * and no legacy attribute name is read.
 */
using System;
using System.Xml.Linq;

using Utilities.DotNet.XML;

using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Elements;

namespace PelteRa.Models.Common.Attributes.Definitions.Implementation
{
    internal sealed class DateTimeAttributeDefinition : AttributeDefinition< DateTime >
                                                      , IDateTimeAttributeDefinition
    {
        public override bool IsMainContent
        {
            get => false;
            set
            {
                if (IsMainContent == value)
                    return;

                throw new NotSupportedException( "Only Plain/Rich text attributes can be main content." );
            }
        }

        /// <summary>
        /// Unset is passed as an ordinary value, so the base constructor validates it like any
        /// other initial value.
        /// </summary>
        internal DateTimeAttributeDefinition( string            name
                                            , string            description
                                            , IAttributeDatatype datatype
                                            , IElementType      owner )
        : base( name, description, datatype, owner, DateTimeAttributeFormat.Unset )
        {
        }

        internal DateTimeAttributeDefinition( XElement                         sourceXElement
                                            , ISharedAttributeDatatypeProvider datatypeProvider
                                            , IElementType                     owner )
        : base( sourceXElement,
                EAttributeDataType.DateTime,
                datatypeProvider,
                owner,
                LoadInitialValueFrom )
        {
        }

        internal override void SaveTo( XElement targetXElement )
        {
            base.SaveTo( targetXElement );
            // Only values the format helper reports as set are written, and serializing through
            // the same helper that parses on load keeps the text readable by TryParseStored.
            if (DateTimeAttributeFormat.IsSet( InitialValue ))
                targetXElement.SetAttributeValue( INITIAL_VALUE_ATTRNAME,
                                                  DateTimeAttributeFormat.Serialize( InitialValue ) );
        }

        private static DateTime LoadInitialValueFrom( XElement         sourceXElement
                                                    , IAttributeDatatype datatype )
        {
            // A missing attribute gives null, which is handed to TryParseStored as is; whether
            // that parses is decided by the format helper.
            var initialValueString = sourceXElement.OptionalAttribute( INITIAL_VALUE_ATTRNAME, (string?) null );
            // A parse failure becomes an XmlFileProcessingException that carries both the source
            // element and the offending text.
            if (!DateTimeAttributeFormat.TryParseStored( initialValueString, out var initialValue ))
                throw new XmlFileProcessingException( $"Invalid date/time initial value '{initialValueString}'",
                                                      sourceXElement );

            return initialValue;
        }
    }
}
