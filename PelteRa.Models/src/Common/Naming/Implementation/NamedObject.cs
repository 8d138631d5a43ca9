/*
 * Holds a name string with change notification and reads or writes it as the "name" attribute of
 * an XML element. One constructor takes the name directly; the other reads it from an element,
 * defaulting an optional name to an empty string and requiring the attribute otherwise. SaveTo
 * writes the attribute back and is virtual, so subclasses can append their own content after the
 * name. The optional flag chosen at construction decides whether an empty name is left out on
 * save.
 */
using System.Xml.Linq;
using Utilities.DotNet.Observables;
using Utilities.DotNet.XML;


namespace PelteRa.Models.Common.Naming.Implementation
{
    /// <summary>
    /// A minimal <see cref="INamedObjectRW"/> implementation.
    /// Offers support for serialization of the <see cref="Name"/> member to an <see cref="XElement"/>,
    /// and related initialization 
    /// </summary>
    internal class NamedObject : ObservableDisposableObjectEx, INamedObjectRW
    {
        #region Structural constants

        private const string NAME_ATTRNAME = "name";

        #endregion

        #region Construction

        public NamedObject(string name, bool isNameOptional = false)
        {
            m_name = name;
            m_optional = isNameOptional;
        }

        public NamedObject(XElement sourceXElement, bool isNameOptional = false)
        {
            if (isNameOptional)
                m_name = sourceXElement.OptionalAttribute(NAME_ATTRNAME, string.Empty);
            else
                m_name = sourceXElement.MandatoryAttribute(NAME_ATTRNAME, isPositionalInfo: false);
            m_optional = isNameOptional;
        }

        #endregion


        #region INamedObject implementation

        public string Name
        {
            get
            {
                return m_name;
            }
            set
            {
                // Ordinal comparison makes an equal assignment a no-op, so no change notification
                // is raised for it.
                if (string.Equals(m_name, value, StringComparison.Ordinal))
                    return;

                SetProperty(ref m_name, value, nameof(Name));
                // TraceInfo embeds Name, so listeners to TraceInfo are told about the new text as
                // well.
                OnPropertyChanged(nameof(TraceInfo));
            }
        }

        #endregion


        #region Internal methods

        internal virtual void SaveTo(XElement targetXElement)
        {
            //if the name is optional, then skipping those without a name on serialization
            if (!m_optional || !String.IsNullOrEmpty(m_name))
            {
                targetXElement.SetAttributeValue(NAME_ATTRNAME, m_name);
            }
        }

        #endregion


        #region Overrides

        protected override string TraceInfo =>
            "Name: " + Name + ", " + base.TraceInfo;

        #endregion


        #region Data

        /// <summary>
        /// Set only at construction; it affects saving alone.
        /// </summary>
        private readonly bool m_optional;
        private string m_name;

        #endregion
    }
}
