/*
 * Settable name and description; it extends the RW name interface, not the read-only description
 * interface.
 */
namespace PelteRa.Models.Common.Naming
{
    public interface INamedObjectWithDescriptionRW : INamedObjectRW
    {
        string Description { get; set; }
    }
}
