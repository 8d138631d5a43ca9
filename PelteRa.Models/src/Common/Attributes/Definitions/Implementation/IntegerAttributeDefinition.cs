/*
 * Defines an integer attribute whose range comes from its datatype config and whose initial value
 * defaults to 0. MinValue and MaxValue read through to the config. When the config reports a
 * change of either, the definition re-raises it under its own name and the base class revalidates
 * the initial value against the new range. Loading reads the current attribute name and then the
 * legacy one, and saving writes the value only when it is non-zero.
 */
using System;
using System.Xml.Linq;

using Utilities.DotNet.XML;

using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Elements;

namespace PelteRa.Models.Common.Attributes.Definitions.Implementation
{
    internal sealed class IntegerAttributeDefinition : AttributeDefinition< int >
                                                     , IIntegerAttributeDefinition
    {
        private const int DEFAULT_INITIAL_VALUE = 0;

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
        /// Hides the base property with the integer config type, which supplies MinValue and
        /// MaxValue; the cast throws for any other config.
        /// </summary>
        public new IIntegerAttributeDatatypeConfig DatatypeConfig =>
            (IIntegerAttributeDatatypeConfig) Datatype.Config;

        public int MinValue => DatatypeConfig.MinValue;

        public int MaxValue => DatatypeConfig.MaxValue;

        internal IntegerAttributeDefinition( string            name
                                           , string            description
                                           , IAttributeDatatype datatype
                                           , IElementType      owner )
        : base( name, description, datatype, owner, DEFAULT_INITIAL_VALUE )
        {
        }

        internal IntegerAttributeDefinition( XElement                         sourceXElement
                                           , ISharedAttributeDatatypeProvider datatypeProvider
                                           , IElementType                     owner )
        : base( sourceXElement,
                EAttributeDataType.Integer,
                datatypeProvider,
                owner,
                LoadInitialValueFrom )
        {
        }

        internal override void SaveTo( XElement targetElement )
        {
            base.SaveTo( targetElement );
            // Zero is omitted and loading defaults to zero, so both sides agree on a missing
            // attribute.
            if (InitialValue != DEFAULT_INITIAL_VALUE)
                targetElement.SetAttributeValue( INITIAL_VALUE_ATTRNAME, InitialValue );
        }

        private protected override bool OnDatatypePropertyChangedEvent( string   propertyName
                                                                      , object oldValue
                                                                      , object newValue )
        {
            // Returning true makes the base handler rerun validation; example: raising MinValue to
            // 10 while the initial value is 0 can turn InitialValueValidationStatus into an error
            // without any exception.
            switch (propertyName)
            {
                case nameof( MinValue ):
                    OnPropertyChanged( oldValue, newValue, nameof( MinValue ) );
                    return true;

                case nameof( MaxValue ):
                    OnPropertyChanged( oldValue, newValue, nameof( MaxValue ) );
                    return true;

                // Other config changes are ignored and cause no revalidation.
                default:
                    return false;
            }
        }

        private static int LoadInitialValueFrom( XElement sourceElement, IAttributeDatatype datatype )
        {
            var initialValue = sourceElement.OptionalAttributeInt( INITIAL_VALUE_ATTRNAME,
                                                                   DEFAULT_INITIAL_VALUE );
            // An explicit 0 cannot be told apart from a missing attribute, so the legacy name is
            // read in both cases; example: initial-value="0" with default-value="5" loads as 5.
            if (initialValue == DEFAULT_INITIAL_VALUE)
                initialValue = sourceElement.OptionalAttributeInt( INITIAL_VALUE_ATTRNAME_LEGACY,
                                                                   DEFAULT_INITIAL_VALUE );

            return initialValue;
        }
    }
}
