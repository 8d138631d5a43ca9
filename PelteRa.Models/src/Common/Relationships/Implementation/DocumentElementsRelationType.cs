using System.Xml.Linq;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Documents;
using PelteRa.Models.Common.Naming.Implementation;
using Utilities.DotNet.Collections.Observables;
using Utilities.DotNet.XML;


namespace PelteRa.Models.Common.Relationships.Implementation
{
    /// <summary>
    /// Concrete implementation of <see cref="IDocumentElementsRelationType"/>
    /// </summary>
    internal sealed class DocumentElementsRelationType :
        ElementsRelationType<IDocumentConfig>, IDocumentElementsRelationType
    {
        #region Constants

        /// <summary>
        /// The default document elements relation type name
        /// </summary>
        internal const string DEFAULT_NAME = "Default";

        /// <summary>
        /// This type id is handed to the base class and identifies this kind of object there.
        /// </summary>
        private const string OBJECT_TYPE_ID = "CDERT";

        #endregion


        #region Construction

        /// <summary>
        /// Creates a new default instance (used when new project file is created from scratch)
        /// </summary>
        /// <param name="owner">Owner of the result instance</param>
        internal static DocumentElementsRelationType CreateDefault(IDocumentConfig owner) =>
            new DocumentElementsRelationType(owner, name: DEFAULT_NAME, null);

        /// <summary>
        /// Creates a new non-default instance (user interaction)
        /// </summary>
        /// <param name="owner">Owner of the result instance</param>
        /// <param name="name">Document elements relation type name</param>
        /// <param name="description">Optional description</param>
        internal static DocumentElementsRelationType CreateNew(IDocumentConfig owner,
            string name, string? description = null) =>
            new DocumentElementsRelationType(owner, name, description);

        /// <summary>
        /// Creates a new instance from an <see cref="XElement"/>
        /// </summary>
        /// <param name="sourceElement">Source XML element</param>
        /// <param name="owner">Owner of the result instance</param>
        /// <param name="datatypeProvider">
        /// Datatype provider to find compliant datatype definitions from, if any
        /// </param>
        internal static DocumentElementsRelationType LoadFrom(XElement sourceElement,
            IDocumentConfig owner, ISharedAttributeDatatypeProvider datatypeProvider) =>
            new DocumentElementsRelationType(sourceElement, owner, datatypeProvider);

        #endregion


        #region IDocumentElementsRelationType implementation

        /// <inheritdoc/>
        public string Name
        {
            get
            {
                return
                    m_nameAndDescription.Name;
            }
            set
            {
                // An ordinal compare skips setting the same name again, so no change events fire
                // for it.
                if (string.Equals(Name, value, StringComparison.Ordinal))
                    return;

                m_nameAndDescription.Name = value;
                // The name feeds IsPristineDefault and TraceInfo, so they are raised too, before
                // Name itself.
                OnPropertyChanged(nameof(IsPristineDefault));
                OnPropertyChanged(nameof(TraceInfo));
                OnPropertyChanged(nameof(Name));
            }
        }

        /// <inheritdoc/>
        public string? Description
        {
            get
            {
                return
                    m_nameAndDescription.Description;
            }
            set
            {
                if (string.Equals(Description, value, StringComparison.Ordinal))
                    return;

                m_nameAndDescription.Description = value;
                // The description changes IsPristineDefault but not TraceInfo, which does not hold
                // it.
                OnPropertyChanged(nameof(IsPristineDefault));
                OnPropertyChanged(nameof(Description));
            }
        }

        #endregion


        #region Internal methods

        /// <summary>
        /// Indicates if this instance is the pristine default (empty with the
        /// <see cref="DEFAULT_NAME"/> name)
        /// </summary>
        internal bool IsPristineDefault =>
            HasDefaultState &&
            Name == DEFAULT_NAME &&
            Description == null;

        internal void SaveTo(XElement targetElement)
        {
            // The name and description are written before the base data. The load constructor
            // reads them in the same order.
            m_nameAndDescription.SaveTo(targetElement);
            DoSaveTo(targetElement);
        }

        #endregion


        #region Overridables

        protected override string TraceInfo =>
            "Name: " + Name + ", " + base.TraceInfo;

        protected override string ObjectTypeId =>
            OBJECT_TYPE_ID;

        protected override void Dispose(bool disposing)
        {
            // The name holder is disposed only on an explicit dispose, not from a finalizer.
            if (disposing)
            {
                m_nameAndDescription.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion


        #region Implementation

        private DocumentElementsRelationType(IDocumentConfig owner, string name,
            string? description) :
            base(owner)
        {
            m_nameAndDescription = new NamedObjectWithDescription(name, description);
        }

        private DocumentElementsRelationType(XElement sourceXElement,
            IDocumentConfig owner, ISharedAttributeDatatypeProvider datatypeProvider) :
            base(sourceXElement, owner)
        {
            // The name is read before DoLoadFrom, which may need the datatype provider to resolve
            // types.
            m_nameAndDescription = new NamedObjectWithDescription(sourceXElement);
            DoLoadFrom(sourceXElement, datatypeProvider);
        }

        #endregion


        #region Data

        private readonly NamedObjectWithDescription m_nameAndDescription;

        #endregion
    }
}
