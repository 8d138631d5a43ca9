/*
 * Adds lookups by GlobalId and by LocalId to context lookup; each may return null.
 */
namespace PelteRa.Models.Common.Identification
{
    public interface ILocalLocater : IContextLocater
    {
        IIdentifiable? Locate(GlobalId id);

        IIdentifiable? Locate(LocalId id);
    }
}
