using PelteRa.Models.Common.Grouping;
using PelteRa.Models.Common.Naming;

namespace PelteRa.Models.Common.Documents
{
    /// <summary>
    /// Named type of the relations between two documents.
    /// </summary>
    public interface IDocumentsRelationType : IElementsGroupType, INamedObjectWithDescriptionRW
    {
    }
}
