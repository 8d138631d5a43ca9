/*
 * Base for element types: keeps a set of attribute definitions whose names must be unique,
 * ignoring case. The rule is enforced when a definition is added, again whenever a definition
 * raises a Name change, and again before saving. Each definition is subscribed for changes when
 * added and unsubscribed when removed or when this type is disposed. Path lookup returns this type
 * when the path is used up; otherwise it asks a virtual hook, which by default finds nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.Models.Common.Attributes.Definitions.Implementation;
using PelteRa.Models.Common.Documents;
using PelteRa.Models.Common.Documents.Implementation;
using PelteRa.Models.Common.Identification;
using PelteRa.Models.Common.Versioning;
using PelteRa.Models.Exceptions;
using Utilities.DotNet;
using Utilities.DotNet.Collections;
using Utilities.DotNet.Collections.Observables;
using Utilities.DotNet.Observables;
using Utilities.DotNet.XML;
namespace PelteRa.Models.Common.Elements.Implementation
{
    /// <summary>
    /// Implementation of the <see cref="IElementType"/> interface.
    /// </summary>
    internal abstract class ElementType : ObservableDisposableObject, IElementType
    {
        #region Abstract Members

        public abstract Guid UniqueId { get; }
        protected abstract string ObjectTypeId { get; }

        #endregion

        #region Fields

        protected const string ID_ATTRNAME = "id";
        private const string ATTRIBUTE_DEFINITION_TAGNAME = "AttributeDef";

        /// <summary>
        /// Owns its definitions and disposes them when this type is disposed.
        /// </summary>
        private readonly ObservableCollection<AttributeDefinition> m_attributeDefinitions = new();

        #endregion

        #region Properties

        /// <summary>
        /// Builds a new value on every read from the subclass's type id and UniqueId.
        /// </summary>
        public ReferenceId ReferenceId => new(ObjectTypeId, UniqueId);

        /// <summary>
        /// No version is kept for this object: nothing in the program reads it.
        /// </summary>
        public Utilities.DotNet.Services.Versioning.IVersion? Version => null;

        public IObservableReadOnlyCollection<IAttributeDefinition> AttributeDefinitions => m_attributeDefinitions;

        #endregion

        #region Public Methods

        public IAttributeDefinition? GetAttributeDefinition(string name) => AttributeDefinitions.FirstOrDefault(attrDef => attrDef.Name == name);
        public IAttributeDefinition CreateAttributeDefinition(string name, IAttributeDatatype datatype, string? description = null) => AttributeDefinition.CreateNew(name, datatype, this, description);
        public IAttributeDefinition CreateAttributeDefinition(string name, EAttributeDataType type, string? description = null) => AttributeDefinition.CreateNew(name, type, this, description);

        /// <summary>
        /// Names are compared ignoring case, so adding "Size" when "size" exists throws
        /// ArgumentException. The subscription is made before the cast, so an argument that is not
        /// an AttributeDefinition throws InvalidCastException while still subscribed.
        /// </summary>
        public void AddAttributeDefinition(IAttributeDefinition attributeDefinition)
        {
            if (m_attributeDefinitions.Any(ad => AreAttributeDefinitionEquivalent(ad, attributeDefinition)))
            {
                throw new ArgumentException("An attribute definition with the same name already exists");
            }

            attributeDefinition.PropertyChanged += OnAttributeDefinitionPropertyChangedEvent;
            m_attributeDefinitions.Add((AttributeDefinition)attributeDefinition);
        }

        /// <summary>
        /// Unsubscribes before removing; removing a definition that is not in the list only
        /// unsubscribes.
        /// </summary>
        public void RemoveAttributeDefinition(IAttributeDefinition attributeDefinition)
        {
            attributeDefinition.PropertyChanged -= OnAttributeDefinitionPropertyChangedEvent;
            m_attributeDefinitions.Remove((AttributeDefinition)attributeDefinition);
        }

        #endregion

        protected override string TraceInfo => $"UniqueId: {UniqueId}, " + base.TraceInfo;

        protected ElementType()
        { }

        /// <summary>
        /// Each definition goes through AddAttributeDefinition, so a file with two names differing
        /// only by case fails to load with ArgumentException.
        /// </summary>
        protected void DoLoadFrom
        (
            XElement                            sourceXElement, 
            ISharedAttributeDatatypeProvider    datatypeProvider
        )
        {
            foreach (XElement attrDefXElement in sourceXElement.Elements(ATTRIBUTE_DEFINITION_TAGNAME))
            {
                AddAttributeDefinition(AttributeDefinition.LoadFrom(attrDefXElement, datatypeProvider, this));
            }
        }

        /// <summary>
        /// Checks name uniqueness before writing anything, so an invalid set throws
        /// ConsistencyException and leaves the target element untouched.
        /// </summary>
        protected void DoSaveTo(XElement targetXElement)
        {
            CheckConsistency();

            foreach (AttributeDefinition attrDef in m_attributeDefinitions)
            {
                XElement attrDefXElement = new(ATTRIBUTE_DEFINITION_TAGNAME);
                attrDef.SaveTo(attrDefXElement);

                targetXElement.Add(attrDefXElement);
            }
        }


        /// <summary>
        /// True while no attribute definitions exist.
        /// </summary>
        protected virtual bool HasDefaultState => m_attributeDefinitions.Count == 0;

        protected virtual IIdentifiable? DoLocate(PathIdTraverser traverser) 
        { 
            return null; 
        }

        protected override void Dispose(bool disposing)
        {
            foreach (AttributeDefinition attrDef in m_attributeDefinitions)
            {
                attrDef.PropertyChanged -= OnAttributeDefinitionPropertyChangedEvent;
            }

            if (disposing)
            {
                m_attributeDefinitions.DisposeAll();
                m_attributeDefinitions.Dispose();
            }
            base.Dispose(disposing);
        }


        /// <summary>
        /// A traverser with no current component means the path is used up, so the target is this
        /// type itself.
        /// </summary>
        public virtual IIdentifiable? Locate(PathIdTraverser traverser)
        {
            return traverser.CurrentComponent.HasValue ? DoLocate(traverser) : this;
        }

        private static bool AreAttributeDefinitionEquivalent(IAttributeDefinition x, IAttributeDefinition y)
        {
            return x.Name.Equals(y.Name, StringComparison.InvariantCultureIgnoreCase);
        }

        private void CheckConsistency()
        {
            // Check for duplicated names
            if (!m_attributeDefinitions.AllDistinct(AttributeDefinitionComparer.Instance))
            {
                throw new ConsistencyException("Different attribute definitions with the same name are not allowed");
            }
        }

        /// <summary>
        /// Equality and hash both ignore case in the same way, so names that compare equal also
        /// hash equal. Two nulls compare equal.
        /// </summary>
        private sealed class AttributeDefinitionComparer : IEqualityComparer<IAttributeDefinition>
        {
            public static AttributeDefinitionComparer Instance { get; } = new();

            public bool Equals(IAttributeDefinition? x, IAttributeDefinition? y)
            {
                if (x is null) return y is null;
                if (y is null) return false;
                return AreAttributeDefinitionEquivalent(x, y);
            }

            public int GetHashCode(IAttributeDefinition obj)
            {
                return obj.Name.GetHashCode(StringComparison.InvariantCultureIgnoreCase);
            }
        }

        private void OnAttributeDefinitionPropertyChangedEvent(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only a rename can break uniqueness. The exception is thrown from inside the
            // definition's change notification, back to whoever set the name.
            if (e.PropertyName == "Name")
            {
                CheckConsistency();
            }
        }
    }
}
