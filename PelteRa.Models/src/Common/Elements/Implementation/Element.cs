/*
 * Holds the identity, type and attribute values shared by every element, and keeps those values in
 * step with the attribute definitions of the element's type. There are three ways to build an
 * element: create fresh values from the type's definitions, duplicate another element's values, or
 * read only the id from XML. In the XML case a derived class must then call DoLoadFrom, which adds
 * the stored values and creates any that are missing. Each constructor subscribes to the type's
 * definition collection: an added definition gets a value and a removed definition has its value
 * parked. Dispose removes that subscription again.
 */
using System.IO;
using System.Xml.Linq;
using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.Models.Common.Attributes.Values;
using PelteRa.Models.Common.Attributes.Values.Implementation;
using PelteRa.Models.Common.Identification;
using PelteRa.Models.Common.RichText;
using Utilities.DotNet;
using Utilities.DotNet.Collections;
using Utilities.DotNet.Collections.Observables;
using Utilities.DotNet.Observables;
using Utilities.DotNet.XML;

namespace PelteRa.Models.Common.Elements.Implementation
{
    /// <summary>
    /// Provides the core/base of element objects.
    /// </summary>
    /// <seealso cref="IElement{TType}" />
    internal abstract class Element<TType> : ObservableDisposableObject, IElement<TType> where TType : IElementType
    {
        #region Constants

        /// <summary>
        /// Name of the XML attribute that carries UniqueId. DoSaveTo writes it and the XML
        /// constructor reads it back, so the id survives a save and reload.
        /// </summary>
        protected const string ID_ATTRNAME = "id";
        /// <summary>
        /// Only the rich-text branch of Overview uses this limit; plain-text excerpts are cut at 50
        /// characters by GetExcerpt instead.
        /// </summary>
        protected const int MAX_OVERVIEW_LENGTH = 80;
        /// <summary>
        /// Tag of the child element that holds one attribute value, both when DoSaveTo writes and
        /// when DoLoadFrom reads.
        /// </summary>
        private const string ATTRIBUTE_VALUE_TAGNAME = "Attribute";
        #endregion

        #region Fields

        /// <summary>
        /// Live attribute values, at most one per definition; every insertion goes through
        /// AddAttributeValue, which enforces that rule.
        /// </summary>
        private readonly ObservableCollection<AttributeValue> m_attributeValues = new ObservableCollection<AttributeValue>();

        /// <summary>
        /// Values whose definitions were removed from the type, keyed by definition, so that
        /// re-adding the same definition restores the earlier value instead of creating an empty
        /// one.
        /// </summary>
        private readonly Dictionary<IAttributeDefinition, AttributeValue> m_detachedAttributeValues = new Dictionary<IAttributeDefinition, AttributeValue>();

        #endregion

        #region Public Properties

        /// <inheritdoc/>
        public Guid UniqueId { get; }

        #endregion

        #region IElement<TType> Implementation

        /// <summary>
        /// Type tag that ReferenceId pairs with UniqueId; each derived class supplies its own.
        /// </summary>
        protected abstract string ObjectTypeId { get; }

        /// <inheritdoc/>
        public TType Type { get; }

        /// <inheritdoc/>
        public ReferenceId ReferenceId => new ReferenceId(ObjectTypeId, UniqueId);

        /// <summary>
        /// No version is kept for this object: nothing in the program reads it.
        /// </summary>
        public Utilities.DotNet.Services.Versioning.IVersion? Version => null;

        /// <inheritdoc/>
        public IObservableReadOnlyCollection<IAttributeValue> AttributeValues => m_attributeValues;

        /// <inheritdoc/>
        public string Overview
        {
            // Builds the summary from up to two excerpts, one for the "Id" attribute and one for
            // the content attribute, and leaves out whichever is absent or empty.
            get
            {
                var excerpts = new ListEx<string>();

                // Finds the attribute by its name; if several share the name, only the first one
                // counts.
                var idAttrValue = m_attributeValues.FirstOrDefault(av => av.Name == "Id");
                if (idAttrValue != null)
                {
                    string idExcerpt = GetExcerpt(idAttrValue.RawValue.ToString());
                    if (!string.IsNullOrEmpty(idExcerpt))
                    {
                        excerpts.Add("Id: " + idExcerpt);
                    }
                }

                // Prefers the value whose definition is flagged as main content. Only when there
                // is none does it fall back to a value named "Content".
                var contentAttrValue = m_attributeValues.FirstOrDefault(av => av.Definition.IsMainContent) ?? m_attributeValues.FirstOrDefault(av => av.Name == "Content");
                if (contentAttrValue != null)
                {
                    string contentExcerpt;

                    // Rich text is converted by the helper with the 80-character limit; every
                    // other value type is reduced by GetExcerpt.
                    if (contentAttrValue is RichTextAttributeValue rtAttrValue)
                    {
                        contentExcerpt = RichTextSectionToStringHelper.RichTextBoxValueToString(rtAttrValue, MAX_OVERVIEW_LENGTH);
                    }
                    else
                    {
                        contentExcerpt = GetExcerpt(contentAttrValue.RawValue.ToString());
                    }

                    if (!string.IsNullOrEmpty(contentExcerpt))
                    {
                        excerpts.Add("Content: " + contentExcerpt);
                    }
                }

                // Example: Id "R-1" and content "First\nSecond" give "Id: R-1, Content: First...".
                // With no usable excerpt the result is an empty string.
                return string.Join(", ", excerpts);

                // Returns the first line of the text, cut to 50 characters. It appends "..." when
                // the text went on past that line or the line had to be cut.
                static string GetExcerpt(string text)
                {
                    if (string.IsNullOrEmpty(text)) return string.Empty;

                    using (var stringReader = new StringReader(text))
                    {
                        string firstLine = stringReader.ReadLine()!;

                        if (firstLine == null)
                            return string.Empty;

                        // Peek returns a non-negative value only if characters remain after the
                        // first line break. So "abc\r\n" yields "abc" without "...", because
                        // ReadLine consumes the trailing break.
                        bool moreLines = stringReader.Peek() >= 0;

                        // Example: a single 60-character line becomes its first 50 characters plus
                        // "...", which is 53 characters in total.
                        if (firstLine.Length > 50)
                        {
                            firstLine = firstLine.Substring(0, 50);
                            moreLines = true;
                        }

                        return firstLine + (moreLines ? "..." : string.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// If the traverser has no current component, the path ends here and this element is the
        /// target. Otherwise the lookup goes to DoLocate, which yields null unless a derived class
        /// resolves children.
        /// </summary>
        public virtual IIdentifiable? Locate(PathIdTraverser traverser)
        {
            if (traverser.CurrentComponent != null)
            {
                return DoLocate(traverser);
            }

            return this;
        }

        #endregion

        #region ObservableDisposableObject Overrides

        /// <inheritdoc/>
        protected override string TraceInfo => $"UniqueId: {UniqueId}, " + base.TraceInfo;

        #endregion

        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="Element{TType}"/> class.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="initializeAttributes">If set to true, then the attribute values will be properly initialized.</param>
        protected Element(TType type, bool initializeAttributes)
        {
            // A new element always gets a fresh Guid, unlike the XML constructor, which can reuse
            // a stored one.
            UniqueId = Guid.NewGuid();
            Type = type;

            // When this is false, no values are created here, but the element still subscribes
            // below, so definitions added later still receive values.
            if (initializeAttributes)
            {
                foreach (var ad in Type.AttributeDefinitions)
                {
                    AddAttributeValue(AttributeValue.CreateNew(ad));
                }
            }

            // The type now holds a reference to this element through the handler until Dispose
            // unsubscribes it.
            Type.AttributeDefinitions.CollectionChanged += OnAttributeDefinitionsChangedEvent;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Element{TType}"/> class.
        /// </summary>
        /// <param name="other">The other.</param>
        protected Element(Element<TType> other)
        {
            // A copy gets its own identity but a duplicate of each live value of the source. The
            // source's parked values are not carried over.
            UniqueId = Guid.NewGuid();

            Type = other.Type;

            foreach (var av in other.m_attributeValues)
            {
                AddAttributeValue(AttributeValue.Duplicate(av));
            }

            Type.AttributeDefinitions.CollectionChanged += OnAttributeDefinitionsChangedEvent;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Element{TType}"/> class.
        /// </summary>
        /// <param name="sourceXElement">The sourceXElement<see cref="XElement"/>.</param>
        /// <param name="type">The type.</param>
        protected Element(XElement sourceXElement, TType type)
        {
            // Reuses the Guid stored in the "id" attribute when there is one, and otherwise
            // generates a new one. Attribute values are not read here.
            var uniqueId = sourceXElement.
                OptionalAttributeGuid(ID_ATTRNAME);

            if (uniqueId != null)
            {
                UniqueId = (Guid)uniqueId;
            }
            else
            {
                UniqueId = Guid.NewGuid();
            }

            Type = type;

            Type.AttributeDefinitions.CollectionChanged += OnAttributeDefinitionsChangedEvent;
        }

        /// <summary>
        /// The DoLoadFrom.
        /// </summary>
        /// <param name="sourceElement">The sourceElement<see cref="XElement"/>.</param>
        protected void DoLoadFrom(XElement sourceElement)
        {
            // Each <Attribute> child becomes one value. Two children that resolve to the same
            // definition make AddAttributeValue throw ArgumentException.
            foreach (XElement attributeXE in sourceElement.Elements(ATTRIBUTE_VALUE_TAGNAME))
            {
                AddAttributeValue(AttributeValue.LoadFrom(attributeXE, Type));
            }

            // Must run after the loop: it creates values for definitions that the XML did not
            // cover, so every current definition ends up with a value.
            RefreshAttributeValues();
        }

        /// <summary>
        /// The DoSaveTo.
        /// </summary>
        /// <param name="targetXElement">The targetXElement<see cref="XElement"/>.</param>
        protected void DoSaveTo(XElement targetXElement)
        {
            // Written as text so the XML constructor can parse it back into the same Guid.
            targetXElement.SetAttributeValue(ID_ATTRNAME, UniqueId.ToString());

            // Only live values are written; parked values in m_detachedAttributeValues are not
            // saved.
            foreach (AttributeValue av in m_attributeValues)
            {
                var avXE = new XElement(ATTRIBUTE_VALUE_TAGNAME);

                av.SaveTo(avXE);

                targetXElement.Add(avXE);
            }
        }

        /// <summary>
        /// returns an objects that is identified by
        /// provided <see cref="PathIdTraverser"/>
        /// and that is a child of this element.
        /// If this element is the one identified by 
        /// the provided <see cref="PathIdTraverser"/>
        /// then null is returned.
        /// </summary>
        /// <param name="traverser">The path.</param>
        /// <returns>The <see cref="IIdentifiable"/>.</returns>
        protected virtual IIdentifiable? DoLocate(PathIdTraverser traverser)
        {
            // The default means "no child matches"; derived classes that own children override
            // this.
            return null;
        }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            // Unsubscribes whether or not disposing is true, so the type stops calling into this
            // element once disposal begins.
            if (Type != null)
            {
                Type.AttributeDefinitions.CollectionChanged -= OnAttributeDefinitionsChangedEvent;
            }

            if (disposing)
            {
                // Disposes each value before disposing the collection that holds them.
                m_attributeValues.DisposeAll();
                m_attributeValues.Dispose();
            }

            base.Dispose(disposing);
        }

        #endregion

        #region Private Helpers

        private void RefreshAttributeValues()
        {
            // Selects the definitions that no live value refers to, comparing by reference.
            var attributesWithoutValue = Type.AttributeDefinitions.
                Where(ad => m_attributeValues.All(av => av.Definition != ad));

            foreach (IAttributeDefinition ad in attributesWithoutValue)
            {
                AddAttributeValue(AttributeValue.CreateNew(ad));
            }
        }

        /// <summary>
        /// Only Add and Remove notifications are handled; all other actions leave the values
        /// unchanged.
        /// </summary>
        private void OnAttributeDefinitionsChangedEvent(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add && e.NewItems != null)
            {
                foreach (IAttributeDefinition ad in e.NewItems)
                {
                    // A value that was parked when its definition was removed comes back intact;
                    // otherwise a new value is created.
                    if (m_detachedAttributeValues.Remove(ad, out AttributeValue? av))
                    {
                        AddAttributeValue(av);
                    }
                    else
                    {
                        AddAttributeValue(AttributeValue.CreateNew(ad));
                    }
                }
            }
            else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove && e.OldItems != null)
            {
                foreach (IAttributeDefinition ad in e.OldItems)
                {
                    AttributeValue? av = m_attributeValues.FirstOrDefault(av => av.Definition == ad);

                    if (av != null)
                    {
                        // The removed value is not disposed, so it can still be restored by a
                        // later Add of the same definition.
                        m_attributeValues.Remove(av);

                        // Uses the indexer, so a second removal of the same definition replaces
                        // any earlier parked value instead of throwing.
                        m_detachedAttributeValues[ad] = av;
                    }
                }
            }
        }

        /// <summary>
        /// Enforces one value per definition: a duplicate throws ArgumentException before anything
        /// is added, so the collection stays unchanged.
        /// </summary>
        private void AddAttributeValue(AttributeValue attributeValue)
        {
            if (m_attributeValues.Any(av => av.Definition == attributeValue.Definition))
                throw new ArgumentException("An attribute value for the same attribute definition already exists");

            m_attributeValues.Add(attributeValue);
        }

        #endregion

    }
}
