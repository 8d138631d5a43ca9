/*
 * Read-only name contract that the other naming interfaces build on.
 */
namespace PelteRa.Models.Common.Naming
{
    public interface INamedObjectRO
    {
        string Name { get; }
    }
}
