using System.Linq;
using PelteRa.Models.Common.Documents;
using PelteRa.ViewModels.Common.EditionContexts;

namespace PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.Relations
{
    /// <summary>
    /// Models the root links' (language) traceability tools show under its own section (links from/to a same
    /// document, for instance).
    /// </summary>
    public sealed class LinksRootGroupVM : LinksGroupVM
    {
        #region Accessors

        /// <inheritdoc/>
        public override string Name
        {
            get
            {
                // Only Outgoing and Incoming are handled. Any other direction value throws.
                switch (Direction)
                {
                    case ELinksDirection.Outgoing:
                        return "Outgoing links";
                    case ELinksDirection.Incoming:
                        return "Incoming links";
                    default:
                        throw new System.NotSupportedException();
                }
            }
        }

        #endregion

        #region External processing

        /// <summary>
        /// Builds a new instance of the <see cref="LinksRootGroupVM" /> class.
        /// </summary>
        /// <param name="direction">
        /// The value that will be assigned to the <see cref="LinksGroupVM.Direction" /> property.
        /// </param>
        /// <param name="parentEditionContext">
        /// The value that will be assigned to the <see cref="NestedEditionContext.ParentEditionContext" />
        /// property.
        /// </param>
        internal static LinksRootGroupVM Create(
            ELinksDirection direction,
            IEditionContextContainer parentEditionContext)
        {
            return new LinksRootGroupVM(direction)
            {
                ParentEditionContext = parentEditionContext,
            };
        }

        /// <summary>
        /// Adds a new <see cref="LinksDocumentGroupVM" /> instance to this links group (<see
        /// cref="LinksGroupVM.Children"/>).
        /// </summary>
        /// <param name="linksGroup"> The links group to add to the children collection. </param>
        internal void AddLinksGroup(LinksDocumentGroupVM linksGroup)
        {
            AddChild(linksGroup);
        }

        /// <summary>
        /// Removes specified child
        /// </summary>
        /// <param name="linksGroup"> The links group to remove from the children collection. </param>
        internal void RemoveLinksGroup(LinksDocumentGroupVM linksGroup)
        {
            RemoveChild(linksGroup);
        }

        /// <summary>
        /// Navigates this link group (<see cref="LinksGroupVM.Children"/>) and returns the <see
        /// cref="LinksDocumentGroupVM" /> child whose <see cref="LinksDocumentGroupVM.DocumentsRelation"
        /// /> property equals <paramref name="docRelation"/> by reference, or null if none is found.
        /// </summary>
        /// <param name="docRelation"> The documents relation to use for the comparison. </param>
        internal LinksDocumentGroupVM GetLinksGroup(IDocumentsRelation docRelation)
        {
            // Cast throws if any child is not a LinksDocumentGroupVM, so the root must only ever
            // hold document groups.
            return Children.Cast<LinksDocumentGroupVM>().FirstOrDefault(l => l.DocumentsRelation == docRelation);
        }

        #endregion

        /// <summary>
        /// Performs the actual instance initialization of the <see cref="LinksRootGroupVM" /> class.
        /// </summary>
        /// <param name="direction">
        /// The value that will be assigned to the <see cref="LinksGroupVM.Direction" /> property.
        /// </param>
        private LinksRootGroupVM(ELinksDirection direction)
            : base(direction)
        {
        }
    }
}
