/*
 * Finds an identifiable by GlobalId or a document by its Guid; either lookup may return null.
 */
using PelteRa.Models.Common.Documents;

namespace PelteRa.Models.Common.Identification
{
    public interface IGlobalLocater
    {
        IIdentifiable? Locate(GlobalId id);

        IDocument? LocateDocument(Guid documentId);
    }
}
