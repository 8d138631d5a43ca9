using PelteRa.Models.Common.Naming;
using PelteRa.Models.Common.Relationships;

namespace PelteRa.Models.Common.Documents
{
    /// <summary>
    /// Named type of the element relations held by a documents relation.
    /// </summary>
    public interface IDocumentElementsRelationType : IElementsRelationType, INamedObjectWithDescriptionRW
    {
    }
}
