/*
 * Defines a true/false attribute whose initial value defaults to false and which cannot be main
 * content. It loads the value from the current XML attribute name, falling back to the legacy one,
 * and writes it only when it differs from false.
 */
using System;
using System.Xml.Linq;

using Utilities.DotNet.XML;

using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Elements;

namespace PelteRa.Models.Common.Attributes.Definitions.Implementation
{
    internal sealed class BooleanAttributeDefinition : AttributeDefinition< bool >
                                                     , IBooleanAttributeDefinition
    {
        private const bool DEFAULT_INITIAL_VALUE = false;

        /// <summary>
        /// Setting false is accepted as a no-op; any attempt to set true throws, since this type
        /// keeps no main-content flag.
        /// </summary>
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

        internal BooleanAttributeDefinition( string            name
                                           , string            description
                                           , IAttributeDatatype datatype
                                           , IElementType      owner )
        : base( name, description, datatype, owner, DEFAULT_INITIAL_VALUE )
        {
        }

        internal BooleanAttributeDefinition( XElement                         sourceXElement
                                           , ISharedAttributeDatatypeProvider datatypeProvider
                                           , IElementType                     owner )
        : base( sourceXElement,
                EAttributeDataType.Boolean,
                datatypeProvider,
                owner,
                LoadInitialValueFrom )
        {
        }

        internal override void SaveTo( XElement targetXElement )
        {
            base.SaveTo( targetXElement );
            // A false initial value is omitted, and loading treats an absent attribute as false,
            // so the saved form reads back the same value.
            if (InitialValue != DEFAULT_INITIAL_VALUE)
                targetXElement.SetAttributeValue( INITIAL_VALUE_ATTRNAME, InitialValue );
        }

        private static bool LoadInitialValueFrom( XElement sourceXElement, IAttributeDatatype datatype )
        {
            var initialValue = sourceXElement.OptionalAttributeBool( INITIAL_VALUE_ATTRNAME,
                                                                     DEFAULT_INITIAL_VALUE );
            // An absent attribute and an explicit false both give false here, so in either case
            // the legacy attribute is read; example: initial-value="false" together with
            // default-value="true" loads as true.
            if (initialValue == DEFAULT_INITIAL_VALUE)
                initialValue = sourceXElement.OptionalAttributeBool( INITIAL_VALUE_ATTRNAME_LEGACY,
                                                                     DEFAULT_INITIAL_VALUE );

            return initialValue;
        }
    }
}
