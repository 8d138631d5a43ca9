/*
 * Defines a floating-point attribute with a range taken from its datatype config and an initial
 * value that defaults to 0.0. It forwards MinValue and MaxValue changes from the config, which
 * also revalidates the initial value. It saves the value only when it is non-zero, formatted with
 * the invariant culture.
 */
using System;
using System.Globalization;
using System.Xml.Linq;

using Utilities.DotNet.XML;

using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Elements;

namespace PelteRa.Models.Common.Attributes.Definitions.Implementation
{
    internal sealed partial class RealAttributeDefinition : AttributeDefinition< double >
                                                          , IRealAttributeDefinition
    {
        /// <summary>
        /// default for double is 0.0, the value a definition created in code starts with.
        /// </summary>
        private const double DEFAULT_INITIAL_VALUE = default;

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
        /// Hides the base property with the real config type; the cast throws for a different
        /// config.
        /// </summary>
        public new IRealAttributeDatatypeConfig DatatypeConfig => (IRealAttributeDatatypeConfig) Datatype.Config;

        public double MinValue => DatatypeConfig.MinValue;

        public double MaxValue => DatatypeConfig.MaxValue;

        internal RealAttributeDefinition( string            name
                                        , string            description
                                        , IAttributeDatatype datatype
                                        , IElementType      owner )
        : base( name, description, datatype, owner, DEFAULT_INITIAL_VALUE )
        {
        }

        internal RealAttributeDefinition( XElement                         sourceXElement
                                        , ISharedAttributeDatatypeProvider datatypeProvider
                                        , IElementType                     owner )
        : base( sourceXElement,
                EAttributeDataType.Real,
                datatypeProvider,
                owner,
                LoadInitialValueFrom )
        {
        }

        internal override void SaveTo( XElement targetElement )
        {
            base.SaveTo( targetElement );
            // Exact comparison against 0.0, which -0.0 also passes, so both are omitted; the
            // invariant culture keeps a '.' decimal separator whatever the current culture, e.g.
            // 2.5 is written as "2.5".
            if (InitialValue != DEFAULT_INITIAL_VALUE)
                targetElement.SetAttributeValue( INITIAL_VALUE_ATTRNAME, InitialValue.ToString( CultureInfo.InvariantCulture ) );
        }

        private protected override bool OnDatatypePropertyChangedEvent( string   propertyName
                                                                      , object oldValue
                                                                      , object newValue )
        {
            // Range changes are re-raised under the same property name and return true so the base
            // revalidates the initial value; anything else is ignored.
            switch (propertyName)
            {
                case nameof( MinValue ):
                    OnPropertyChanged( oldValue, newValue, nameof( MinValue ) );
                    return true;

                case nameof( MaxValue ):
                    OnPropertyChanged( oldValue, newValue, nameof( MaxValue ) );
                    return true;

                default:
                    return false;
            }
        }
    }
}
