/*
 * Holds the typed initial value of an attribute definition and ties it to the datatype that
 * validates it. Both constructors set the value, validate it through the datatype config and throw
 * if the result has Error severity. They then subscribe to the config's extended property-change
 * event, and Dispose removes that subscription. When the config reports a change, an overridable
 * hook decides whether the initial value is revalidated, so InitialValueValidationStatus follows
 * limits such as a minimum or maximum. Loading resolves the datatype by a shared name or from an
 * owned Datatype child, and saving writes it back in the matching form.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Linq;

using Utilities.DotNet.Observables;
using Utilities.DotNet.XML;

using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Datatypes.Implementation;
using PelteRa.Models.Common.Elements;
using PelteRa.Models.Issues;

namespace PelteRa.Models.Common.Attributes.Definitions.Implementation
{
    internal abstract class AttributeDefinition< TValue > : AttributeDefinition
                                                          , IAttributeDefinition< TValue >
    {
        /// <summary>
        /// Backing field; the setter and both constructors assign it directly, and each assignment
        /// is followed by ValidateInitialValue.
        /// </summary>
        private TValue m_initialValue;

        /// <summary>
        /// Older names for the initial value, read only as a fallback by the subclass loaders; the
        /// shown save methods use the current names below.
        /// </summary>
        private protected const string INITIAL_VALUE_TAGNAME_LEGACY = "DefaultValue";
        private protected const string INITIAL_VALUE_ATTRNAME_LEGACY = "default-value";

        /// <summary>
        /// INITIAL_VALUE_TAGNAME doubles as the property name passed with the change notification
        /// raised by the setter.
        /// </summary>
        private protected const string INITIAL_VALUE_TAGNAME = "InitialValue";
        private protected const string INITIAL_VALUE_ATTRNAME = "initial-value";

        /// <summary>
        /// The element form holds an owned datatype's settings; the attribute form holds only the
        /// name of a shared datatype.
        /// </summary>
        private const string DATATYPE_TAGNAME = "Datatype";
        private const string DATATYPE_ATTRNAME = "datatype";

        public TValue InitialValue
        {
            get => m_initialValue;

            set
            {
                // The static Equals handles a null current or new value; the instance call below
                // is only made on a non-null current value.
                if (Equals( InitialValue, value ))
                    return;

                if (m_initialValue != null && m_initialValue.Equals( value ))
                    return;

                // The change is raised before revalidation, so at the moment of the notification
                // InitialValueValidationStatus still reflects the old value.
                var oldValue = m_initialValue;
                m_initialValue = value;
                OnPropertyChanged( oldValue, value, INITIAL_VALUE_TAGNAME );

                ValidateInitialValue();
            }
        }

        /// <summary>
        /// The cast assumes Datatype.Config implements the config interface for TValue; a datatype
        /// with another config makes this throw InvalidCastException.
        /// </summary>
        public IAttributeDatatypeConfig< TValue > DatatypeConfig => (IAttributeDatatypeConfig<TValue>) Datatype.Config;

        /// <summary>
        /// Validation is delegated to the datatype config; the constructors test the result with ?.
        /// so a null result counts as no error.
        /// </summary>
        public IIssueInfo ValidateValue( TValue value ) => DatatypeConfig.ValidateValue( value );

        /// <summary>
        /// Base data is written first, then the datatype either as a child element or as an
        /// attribute.
        /// </summary>
        internal override void SaveTo( XElement targetXElement )
        {
            base.SaveTo( targetXElement );
            SaveDatatype( targetXElement );
        }

        /// <summary>
        /// For definitions created in code: an initial value that validates with Error severity is
        /// rejected as an ArgumentException on initialValue, before any event subscription is made.
        /// </summary>
        protected AttributeDefinition( string            name
                                     , string            description
                                     , IAttributeDatatype datatype
                                     , IElementType      owner
                                     , TValue            initialValue )
        : base( name
              , description
              , datatype
              , owner )
        {
            m_initialValue = initialValue;
            ValidateInitialValue();
            if (InitialValueValidationStatus?.Severity == EIssueSeverity.Error)
                throw new ArgumentException( InitialValueValidationStatus.Description, nameof( initialValue ) );

            // Subscribing last means a constructor that throws leaves no handler attached to a
            // config that may be shared by other definitions.
            DatatypeConfig.PropertyChangedEx += OnDatatypePropertyChangedEvent;
        }

        /// <summary>
        /// For loading: the static LoadDatatype runs inside the base call because no instance
        /// exists yet, and valueLoader then reads the value using that datatype; an Error-severity
        /// value surfaces as InvalidOperationException rather than ArgumentException.
        /// </summary>
        protected AttributeDefinition( XElement                            sourceXElement
                                     , EAttributeDataType                  type
                                     , ISharedAttributeDatatypeProvider    datatypeProvider
                                     , IElementType                        owner
                                     , Func< XElement
                                           , IAttributeDatatype, TValue >  valueLoader )
        : base( sourceXElement
              , LoadDatatype( sourceXElement
                            , type
                            , datatypeProvider )
              , owner )
        {
            m_initialValue = valueLoader.Invoke( sourceXElement, Datatype );
            ValidateInitialValue();
            if (InitialValueValidationStatus?.Severity == EIssueSeverity.Error)
                throw new InvalidOperationException( InitialValueValidationStatus.Description );

            DatatypeConfig.PropertyChangedEx += OnDatatypePropertyChangedEvent;
        }

        /// <summary>
        /// Hook for subclasses: receives each config change and returns true when the initial value
        /// must be revalidated; the base version ignores every change.
        /// </summary>
        [SuppressMessage( "ReSharper", "MemberCanBeMadeStatic.Global" )]
        [SuppressMessage( "ReSharper", "UnusedParameter.Global" )]
        private protected virtual bool OnDatatypePropertyChangedEvent( string   propertyName
                                                                     , object oldValue
                                                                     , object newValue ) => false;

        [SuppressMessage( "ReSharper", "UseNullPropagation" )]
        protected override void Dispose( bool disposing )
        {
            // Datatype is checked first because the DatatypeConfig getter dereferences
            // Datatype.Config and would throw on a null Datatype.
            if (Datatype != null)
                DatatypeConfig.PropertyChangedEx -= OnDatatypePropertyChangedEvent;

            base.Dispose( disposing );
        }

        /// <summary>
        /// Stores the result instead of throwing, so a later config change can put a previously
        /// valid value into error while the definition stays usable.
        /// </summary>
        private void ValidateInitialValue() => InitialValueValidationStatus =
            ValidateValue( m_initialValue );

        /// <summary>
        /// Unpacks the event arguments for the hook and revalidates only when the hook asks for it.
        /// </summary>
        private void OnDatatypePropertyChangedEvent( object sender, IPropertyChangedExEventArgs e )
        {
            if (OnDatatypePropertyChangedEvent( e.PropertyName, e.OldValue, e.NewValue ))
                ValidateInitialValue();
        }

        private static IAttributeDatatype LoadDatatype( XElement                           sourceXElement
                                                      , EAttributeDataType                 type
                                                      , ISharedAttributeDatatypeProvider   datatypeProvider )
        {
            // A datatype attribute means a shared datatype and takes precedence; any Datatype
            // child is then not read.
            var sharedDatatypeName = sourceXElement.OptionalAttribute( DATATYPE_ATTRNAME, (string?) null );
            if (sharedDatatypeName != null)
            {
                var datatype = datatypeProvider.GetAttributeDatatype( sharedDatatypeName );
                if (datatype == null)
                    throw new XmlFileProcessingException( $"Shared attribute datatype '{sharedDatatypeName}' not found",
                                                          sourceXElement );

                // Example: an Integer definition naming a shared datatype whose config type is
                // Real fails here with a clear message instead of a later cast error.
                if (datatype.Config.Type != type)
                    throw new XmlFileProcessingException( $"Shared attribute datatype '{sharedDatatypeName}' "
                                                        + $"has incompatible type (expected '{type}', actual '{datatype.Config.Type}')",
                                                          sourceXElement );

                return datatype;
            }

            // Without a shared name, a Datatype child gives an owned datatype; with neither, a
            // default owned datatype of the requested type is created.
            var datatypeXElement = sourceXElement.OptionalUniqueElement( DATATYPE_TAGNAME );
            return datatypeXElement != null
                       ? OwnedAttributeDatatype.LoadFrom( datatypeXElement, type )
                       : OwnedAttributeDatatype.CreateDefault( type );
        }

        private void SaveDatatype( XElement targetXElement )
        {
            // An owned datatype whose config still has default values gets no Datatype child; on
            // load the missing child leads to CreateDefault for the same type.
            if ((Datatype is OwnedAttributeDatatype ownedAttributeDatatype)
             && !ownedAttributeDatatype.Config.HasDefaultValues)
            {
                var datatypeXElement = new XElement( DATATYPE_TAGNAME );
                ownedAttributeDatatype.SaveTo( datatypeXElement );
                targetXElement.Add( datatypeXElement );
            }
            else if (Datatype is SharedAttributeDatatype sharedAttributeDatatype)
            {
                // Only the shared datatype's name is stored; its settings come back from the
                // provider when the definition is loaded.
                targetXElement.SetAttributeValue( DATATYPE_ATTRNAME,
                                                  sharedAttributeDatatype.Name );
            }
        }
    }
}
