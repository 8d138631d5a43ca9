/*
 * Resolves an identifiable from a PathIdTraverser; the nullable result allows for no match.
 */
namespace PelteRa.Models.Common.Identification
{
    public interface IContextLocater
    {
        IIdentifiable? Locate(PathIdTraverser traverser);
    }
}
