/*
 * Bring a target into view by path traverser, reporting success, or by global id.
 */
namespace PelteRa.Models.Common.Identification;

public interface IContextLocaterVM
{
    bool BringIntoView(PathIdTraverser traverser);
}

public interface IGlobalLocaterVM
{
    void BringIntoView(GlobalId id);
}
