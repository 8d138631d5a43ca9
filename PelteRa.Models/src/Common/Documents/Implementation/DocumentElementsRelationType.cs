/*
 * Models a relation type owned by a document. It pairs the base element relation type with a name
 * and an optional description. Instances come only from three static factories: a default one
 * named "Default", a new one with a given name, or one read from XML. When loading, the name part
 * is read first and then the base type's own data. Changing the name or description also raises
 * change notices for the derived pristine-default flag.
 */
using System;
using System.Xml.Linq;
using PelteRa.Models.Common.Relationships.Implementation;
using PelteRa.Models.Common.Attributes.Datatypes;
using Utilities.DotNet.Collections;
using Utilities.DotNet.Collections.Observables;
using Utilities.DotNet.Strings;
using static I18N.DotNet.I18N;
using static Utilities.DotNet.Collections.CollectionUtilities;
using PelteRa.Models.Common.Naming.Implementation;
using Utilities.DotNet.XML;
using PelteRa.Models.Common.Elements;
using PelteRa.Models.Common.Elements.Implementation;

namespace PelteRa.Models.Common.Documents.Implementation
{
    internal sealed class DocumentElementsRelationType : ElementsRelationType, IDocumentElementsRelationType
    {
        internal const string DEFAULT_NAME = "Default";

        private readonly NamedObjectWithDescription m_nameAndDescription;

        public string Name
        {
            get => m_nameAndDescription.Name;
            set
            {
                // Assigning an equal string returns early, so no change notices are raised. The
                // comparison is ordinal, so a difference in case counts as a change.
                if (string.Equals(Name, value, StringComparison.Ordinal))
                {
                    return;
                }

                m_nameAndDescription.Name = value;

                // IsPristineDefault and TraceInfo both read Name, so their notices are raised
                // along with the one for Name.
                OnPropertyChanged(nameof(IsPristineDefault));
                OnPropertyChanged(nameof(TraceInfo));
                OnPropertyChanged(nameof(Name));
            }
        }

        public string Description
        {
            get => m_nameAndDescription.Description;
            set
            {
                if (string.Equals(Description, value, StringComparison.Ordinal))
                {
                    return;
                }

                m_nameAndDescription.Description = value;

                // IsPristineDefault depends on Description being null, so it can change here too.
                OnPropertyChanged(nameof(IsPristineDefault));
                OnPropertyChanged(nameof(Description));
            }
        }
        
        /// <summary>
        /// True only while the base state is default, the name is exactly "Default" and no
        /// description is set. For example, an instance from CreateDefault() reports true until any
        /// one of these changes.
        /// </summary>
        internal bool IsPristineDefault => HasDefaultState && Name == DEFAULT_NAME && Description == null;

        internal static DocumentElementsRelationType CreateDefault()
        {
            return new DocumentElementsRelationType(DEFAULT_NAME, null);
        }

        internal static DocumentElementsRelationType CreateNew(string name, string description = null)
        {
            return new DocumentElementsRelationType(name, description);
        }
        
        internal static DocumentElementsRelationType LoadFrom(XElement sourceElement, ISharedAttributeDatatypeProvider datatypeProvider)
        {
            return new DocumentElementsRelationType(sourceElement, datatypeProvider);
        }

        internal void SaveTo(XElement targetElement)
        {
            m_nameAndDescription.SaveTo(targetElement);

            // The name and description are written before the base data, the same order in which
            // the XML constructor reads them.
            DoSaveTo(targetElement);
        }

        protected override string TraceInfo => $"Name: {Name}, {base.TraceInfo}";

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The name holder is disposed only on explicit disposal, and before the base
                // cleanup runs.
                m_nameAndDescription.Dispose();
            }

            base.Dispose(disposing);
        }

        private DocumentElementsRelationType(string name, string description)
        {
            m_nameAndDescription = new NamedObjectWithDescription(name, description, false);
        }

        private DocumentElementsRelationType(XElement sourceElement, ISharedAttributeDatatypeProvider datatypeProvider)
        {
            m_nameAndDescription = new NamedObjectWithDescription(sourceElement, false);

            DoLoadFrom(sourceElement, datatypeProvider);
        }
    }
}
