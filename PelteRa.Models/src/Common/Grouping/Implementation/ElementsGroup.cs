using System.Xml.Linq;
using PelteRa.Models.Common.Documents;
using PelteRa.Models.Common.Elements;
using PelteRa.Models.Common.Elements.Implementation;
using Utilities.DotNet.Collections.Observables;

namespace PelteRa.Models.Common.Grouping.Implementation
{
    /// <summary>
    /// Implements the core of a typed elements group.
    /// </summary>
    /// <typeparam name="TType">The definition<see cref="TType" />.</typeparam>
    /// <typeparam name="TMembers">The definition<see cref="TMembers" />.</typeparam>
    internal abstract class ElementsGroup<TType, TMembers> : OwnedElement<TType, IDocument>, IElementsGroup<TType, TMembers>
        where TType : IElementsGroupType
        where TMembers : IElement
    {
        /// <summary>
        /// The members list is owned privately and changed only through AddMember and RemoveMember,
        /// so derived groups control insertion while callers only observe it.
        /// </summary>
        private readonly ObservableCollection<TMembers> m_members = new ObservableCollection<TMembers>();

        /// <summary>
        /// Gets the Members.
        /// </summary>
        public IObservableReadOnlyCollection<TMembers> Members => m_members;

        /// <summary>
        /// Initializes a new instance of the <see cref="ElementsGroup{TType, TMembers}"/> class.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="document">The document.</param>
        protected ElementsGroup(TType type, IDocument document)
            : base(type, true, document) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="ElementsGroup{TType, TMembers}"/> class.
        /// </summary>
        /// <param name="sourceXElement">The sourceXElement<see cref="XElement"/>.</param>
        /// <param name="type">The type.</param>
        /// <param name="document">The document.</param>
        protected ElementsGroup(XElement sourceXElement, TType type, IDocument document)
            : base(sourceXElement, type, document) { }

        /// <summary>
        /// The AddMember.
        /// </summary>
        /// <param name="member">The member<see cref="TMembers"/>.</param>
        private protected void AddMember(TMembers member) => m_members.Add(member);

        /// <summary>
        /// The RemoveMember.
        /// </summary>
        /// <param name="member">The member<see cref="TMembers"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        private protected bool RemoveMember(TMembers member) => m_members.Remove(member);
    }
}
