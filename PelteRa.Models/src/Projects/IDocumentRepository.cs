/*
 * A global locater that files can be registered with and unregistered from, each call returning a
 * bool.
 */
using PelteRa.Models.Common.Identification;

namespace PelteRa.Models.Projects
{
    public interface IDocumentRepository : IGlobalLocater
    {
        bool RegisterDocumentFile(IFile file);

        bool UnregisterDocumentFile(IFile file);
    }
}
