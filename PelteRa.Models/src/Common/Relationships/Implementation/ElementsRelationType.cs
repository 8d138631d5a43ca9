/*
 * Base for relation types owned by a document configuration. It adds two lists: the element types
 * allowed as the source of a relation and those allowed as its target. Both lists start empty and
 * are exposed read-only. The type counts as being in its default state only while both lists are
 * empty and the base type is itself in its default state.
 */
using System.Xml.Linq;
using PelteRa.Models.Common.Documents;
using PelteRa.Models.Common.Elements;
using PelteRa.Models.Common.Elements.Implementation;
using Utilities.DotNet.Collections.Observables;


namespace PelteRa.Models.Common.Relationships.Implementation
{
    /// <summary>
    /// Abstract concrete implementation of <see cref="IElementsRelationType"/>
    /// </summary>
    internal abstract class ElementsRelationType<TDocumentConfig> :
        OwnedElementType<TDocumentConfig>, IElementsRelationType
        where TDocumentConfig : IDocumentConfig
    {
        #region Construction

        protected ElementsRelationType(TDocumentConfig documentConfig) :
            base(documentConfig)
        {
        }

        protected ElementsRelationType(XElement sourceXElement, TDocumentConfig documentConfig) :
            base(sourceXElement, documentConfig)
        {
        }

        #endregion


        #region IElementsRelationType implementation

        /// <summary>
        /// Read-only view; callers cannot change the allowed source types through this property.
        /// </summary>
        public IObservableReadOnlyCollection<IElementType> AllowedSourceTypes =>
            m_allowedSourceTypes;

        public IObservableReadOnlyCollection<IElementType> AllowedTargetTypes =>
            m_allowedTargetTypes;

        #endregion


        #region Overrides

        /// <summary>
        /// DocumentElementsRelationType.IsPristineDefault builds on this, so a default relation
        /// type with any allowed source or target type is no longer pristine.
        /// </summary>
        protected override bool HasDefaultState =>
            base.HasDefaultState &&
            m_allowedSourceTypes.Count == 0 &&
            m_allowedTargetTypes.Count == 0;

        #endregion


        #region Data

        private readonly ObservableCollection<IElementType> m_allowedSourceTypes = new ();
        private readonly ObservableCollection<IElementType> m_allowedTargetTypes = new ();

        #endregion
    }
}
