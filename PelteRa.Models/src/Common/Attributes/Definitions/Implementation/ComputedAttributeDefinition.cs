/*
 * Defines a numeric attribute whose value comes from an expression held by its datatype config.
 * The initial value is 0.0 both when created and when loaded, and nothing beyond the base data and
 * the datatype is saved. Changes of the config's Expression are re-raised as this definition's own
 * Expression change.
 */
using System;
using System.Xml.Linq;

using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Elements;

namespace PelteRa.Models.Common.Attributes.Definitions.Implementation
{
    internal sealed class ComputedAttributeDefinition : AttributeDefinition< double >
                                                      , IComputedAttributeDefinition
    {
        /// <summary>
        /// default for double is 0.0.
        /// </summary>
        private const double DEFAULT_INITIAL_VALUE = default;

        /// <summary>
        /// Hides the base property with the computed config type; the cast throws if the datatype
        /// carries a different config.
        /// </summary>
        public new IComputedAttributeDatatypeConfig DatatypeConfig => (IComputedAttributeDatatypeConfig) Datatype.Config;

        public string Expression => DatatypeConfig.Expression;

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

        internal ComputedAttributeDefinition( string            name
                                            , string            description
                                            , IAttributeDatatype datatype
                                            , IElementType      owner )
        : base( name, description, datatype, owner, DEFAULT_INITIAL_VALUE )
        {
        }

        internal ComputedAttributeDefinition( XElement                         sourceXElement
                                            , ISharedAttributeDatatypeProvider datatypeProvider
                                            , IElementType                     owner )
        : base( sourceXElement,
                EAttributeDataType.Computed,
                datatypeProvider,
                owner,
                LoadInitialValueFrom )
        {
        }

        private protected override bool OnDatatypePropertyChangedEvent( string   propertyName
                                                                      , object oldValue
                                                                      , object newValue )
        {
            // An Expression change is forwarded with its old and new values; returning false
            // leaves the initial value's validation status as it was.
            if (propertyName == nameof( Expression ))
            {
                OnPropertyChanged( oldValue, newValue, nameof( Expression ) );
                return false;
            }

            return false;
        }

        /// <summary>
        /// The XML is not read, so a loaded computed attribute gets 0.0 as its initial value.
        /// </summary>
        private static double LoadInitialValueFrom( XElement sourceElement, IAttributeDatatype datatype ) => default;
    }
}
