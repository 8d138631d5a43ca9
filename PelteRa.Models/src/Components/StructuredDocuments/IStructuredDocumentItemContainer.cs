/*
 * Declares a container of structured-document items held in an observable read-only list, with an
 * optional parent container and an optional owning document, either of which can be null. Items
 * are created from an item type, then added, inserted at an index, removed or moved to an index.
 */
using PelteRa.Models.Components.StructuredDocuments.Items;
using Utilities.DotNet.Collections.Observables;

namespace PelteRa.Models.Components.StructuredDocuments
{
    public interface IStructuredDocumentItemContainer
    {
        IObservableReadOnlyList<IStructuredDocumentItem> Items { get; }


        IStructuredDocumentItemContainer? Parent { get; }

        IStructuredDocument? Document { get; }

        IStructuredDocumentItem CreateItem(IStructuredDocumentItemType type);

        void AddItem(IStructuredDocumentItem item);

        void InsertItem(int index, IStructuredDocumentItem item);

        void RemoveItem(IStructuredDocumentItem item);

        void MoveItem(int index, IStructuredDocumentItem item);
    }
}
