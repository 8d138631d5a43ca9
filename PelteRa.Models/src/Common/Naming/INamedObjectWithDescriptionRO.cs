/*
 * A read-only name together with a read-only description.
 */
namespace PelteRa.Models.Common.Naming
{
    public interface INamedObjectWithDescriptionRO : INamedObjectRO
    {
        string Description { get; }
    }
}
