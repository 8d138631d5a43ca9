/*
 * Base for element relation types. It holds the element types allowed as a relation's source and
 * as its target in two separate observable collections, which outside code sees only as read-only.
 * These lists extend the default-state check: a relation type counts as default only while both
 * lists are empty and the base element type is itself default.
 */
using PelteRa.Models.Common.Attributes.Datatypes;
using Utilities.DotNet.Collections.Observables;
using Utilities.DotNet.Strings;
using static I18N.DotNet.I18N;
using PelteRa.Models.Common.Elements;
using PelteRa.Models.Common.Elements.Implementation;
using Utilities.DotNet.XML;


namespace PelteRa.Models.Common.Relationships.Implementation
{
    internal abstract class ElementsRelationType : ElementType, IElementsRelationType
    {
        private readonly ObservableCollection<IElementType> m_allowedSourceTypes = new ObservableCollection<IElementType>();

        private readonly ObservableCollection<IElementType> m_allowedTargetTypes = new ObservableCollection<IElementType>();
        
        public IObservableReadOnlyCollection<IElementType> AllowedSourceTypes => m_allowedSourceTypes;

        public IObservableReadOnlyCollection<IElementType> AllowedTargetTypes => m_allowedTargetTypes;

        private protected override bool HasDefaultState =>
            base.HasDefaultState && m_allowedSourceTypes.Count == 0 && m_allowedTargetTypes.Count == 0;

        protected ElementsRelationType()
        {
        }

    }
}
