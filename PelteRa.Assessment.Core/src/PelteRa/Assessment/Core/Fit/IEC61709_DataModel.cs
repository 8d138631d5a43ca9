/*
 * Declares an empty MessagePack-serializable type that has no keyed members to write.
 */
using MessagePack;

namespace PelteRa.Assessment.Core.Fit
{
    [MessagePackObject(false)]
    public sealed class IEC61709_DataModel
    {
    }
}
