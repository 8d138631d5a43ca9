/*
 * An item type is an element type with a writable name and description, nested identity and a
 * settable IsHeader flag.
 */
using PelteRa.Models.Common.Elements;
using PelteRa.Models.Common.Identification;
using PelteRa.Models.Common.Naming;

namespace PelteRa.Models.Components.StructuredDocuments.Items
{
    public interface IStructuredDocumentItemType : IElementType, INamedObjectWithDescriptionRW, INestedIdentifiable
    {
        bool IsHeader { get; set; }
    }
}
