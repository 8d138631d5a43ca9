using System.Xml.Linq;
using PelteRa.Models.Common.Documents;
using PelteRa.Models.Common.Elements;
using PelteRa.Models.Common.Elements.Implementation;
using Utilities.DotNet.Collections.Observables;

namespace PelteRa.Models.Common.Grouping.Implementation
{
    /// <summary>
    /// Defines a implementation of an elements group type.
    /// This class defines base implementation for all elements groups.
    /// Overrides members and adopts to interface by implementing 'IElementsGroupType' interface.
    /// Defines collection of allowed members types.
    /// </summary>
    /// <seealso cref="OwnedElementType{TOwnerConfig}" />
    /// <seealso cref="IElementsGroupType" />
    internal abstract class ElementsGroupType : OwnedElementType<IDocumentConfig>, IElementsGroupType
    {
        /// <summary>
        /// Allowed member types are kept as a private observable list, exposed read-only, so
        /// changes can be observed but are made only inside this class.
        /// </summary>
        private readonly ObservableCollection<IElementType> m_allowedMembersTypes = new ObservableCollection<IElementType>();

        /// <summary>
        /// Gets the allowed members types.
        /// </summary>
        public IObservableReadOnlyCollection<IElementType> AllowedMembersTypes => m_allowedMembersTypes;

        /// <summary>
        /// Gets a value indicating whether the object in its default state.
        /// </summary>
        protected override bool HasDefaultState => base.HasDefaultState && m_allowedMembersTypes.Count == 0;

        /// <summary>
        /// Initializes a new instance of the <see cref="ElementsGroupType"/> class.
        /// </summary>
        /// <param name="documentConfig">The documentConfig<see cref="IDocumentConfig"/>.</param>
        protected ElementsGroupType(IDocumentConfig documentConfig)
            : base(documentConfig) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="ElementsGroupType"/> class.
        /// </summary>
        /// <param name="sourceXElement">The sourceXElement<see cref="XElement"/>.</param>
        /// <param name="documentConfig">The documentConfig<see cref="IDocumentConfig"/>.</param>
        protected ElementsGroupType(XElement sourceXElement, IDocumentConfig documentConfig)
            : base(sourceXElement, documentConfig) { }
    }
}
