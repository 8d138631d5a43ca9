using System.Collections.Generic;
using PelteRa.Models.Components.StructuredDocuments.Items;

namespace PelteRa.Models.Components.StructuredDocuments
{
    /// <summary>
    /// One row of a traceability view: the item, its id and text and the items it links to.
    /// </summary>
    public sealed class TraceabilityRow
    {
        /// <summary>
        /// The item's id, as shown in the view.
        /// </summary>
        public string Id { get; init; } = string.Empty;

        /// <summary>The item's text.</summary>
        public string Text { get; init; } = string.Empty;

        /// <summary>
        /// The item the row describes. It has no default, so it must be set on creation.
        /// </summary>
        public IStructuredDocumentItem Item { get; init; } = default!;

        /// <summary>True when the item links to at least one other item.</summary>
        public bool Covered => this.LinkedIds.Count > 0;

        /// <summary>Ids of the items this item links to.</summary>
        public IReadOnlyList<string> LinkedIds { get; init; } = [];

        /// <summary>The linked items themselves, in no particular order.</summary>
        public IReadOnlyList<IStructuredDocumentItem> LinkedItems { get; init; } = [];
    }
}
