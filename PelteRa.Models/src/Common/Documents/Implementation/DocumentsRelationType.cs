/*
 * A relation type owned by a document configuration, with a name and an optional description kept
 * in a NamedObjectWithDescription, on top of the group-type behaviour of ElementsGroupType.
 * CreateDefault builds a type named "Default" with no description, and IsPristineDefault reports
 * whether such a type is still untouched. The Name and Description setters raise
 * IsPristineDefault's change notification, since it depends on both. Loading reads the name and
 * description before the base content, and saving writes them in the same order.
 */
using System;
using System.Xml.Linq;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Grouping.Implementation;
using PelteRa.Models.Common.Naming.Implementation;

namespace PelteRa.Models.Common.Documents.Implementation
{
    internal sealed class DocumentsRelationType : ElementsGroupType, IDocumentsRelationType
    {
        #region Constants

        internal const string DEFAULT_NAME = "Default";
        private const string OBJECT_TYPE_ID = "CDRT";

        #endregion

        #region Fields

        private readonly NamedObjectWithDescription m_nameAndDescription;

        #endregion

        #region Properties

        public string Name
        {
            get => m_nameAndDescription.Name;
            set
            {
                if (string.Equals(Name, value, StringComparison.Ordinal)) return;

                m_nameAndDescription.Name = value;
                // IsPristineDefault depends on Name, so a rename may flip it.
                OnPropertyChanged(nameof(IsPristineDefault));
                OnPropertyChanged(nameof(TraceInfo));
                OnPropertyChanged(nameof(Name));
            }
        }

        public string? Description
        {
            get => m_nameAndDescription.Description;
            set
            {
                if (string.Equals(Description, value, StringComparison.Ordinal)) return;

                m_nameAndDescription.Description = value;
                OnPropertyChanged(nameof(IsPristineDefault));
                OnPropertyChanged(nameof(Description));
            }
        }

        /// <summary>
        /// Example: renaming "Default" to "Main" makes this false, and renaming back restores true
        /// only while HasDefaultState holds and Description is null; an empty description "" is not
        /// null and also gives false.
        /// </summary>
        internal bool IsPristineDefault => HasDefaultState && Name == DEFAULT_NAME && Description == null;

        #endregion


        #region CreateAndLoad methods

        internal static DocumentsRelationType CreateDefault(IDocumentConfig owner) =>
            new DocumentsRelationType(owner, DEFAULT_NAME, null);

        internal static DocumentsRelationType CreateNew(IDocumentConfig owner, string name, string? description = null) =>
            new DocumentsRelationType(owner, name, description);

        internal static DocumentsRelationType LoadFrom(XElement sourceXElement, IDocumentConfig owner, ISharedAttributeDatatypeProvider datatypeProvider) =>
            new DocumentsRelationType(sourceXElement, owner, datatypeProvider);

        #endregion

        internal void SaveTo(XElement targetElement)
        {
            m_nameAndDescription.SaveTo(targetElement);
            DoSaveTo(targetElement);
        }

        #region Base class overrides

        protected override string TraceInfo => "Name: " + Name + ", " + base.TraceInfo;

        protected override string ObjectTypeId => OBJECT_TYPE_ID;

        protected override void Dispose(bool disposing)
        {
            // The name holder is disposed only on an explicit dispose, not from a finalizer path.
            if (disposing)
                m_nameAndDescription.Dispose();

            base.Dispose(disposing);
        }

        #endregion

        /// <summary>
        /// Unlike DocumentLink, the name is optional here.
        /// </summary>
        private DocumentsRelationType(IDocumentConfig owner, string name, string? description) : base(owner) =>
            m_nameAndDescription = new NamedObjectWithDescription(name, description, isNameOptional: true);

        private DocumentsRelationType(XElement sourceXElement, IDocumentConfig owner, ISharedAttributeDatatypeProvider datatypeProvider) :
            base(sourceXElement, owner)
        {
            m_nameAndDescription = new NamedObjectWithDescription(sourceXElement, isNameOptional: true);
            // Base content is loaded after the name and description, matching the order SaveTo
            // writes them.
            DoLoadFrom(sourceXElement, datatypeProvider);
        }
    }
}
