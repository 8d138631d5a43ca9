using MessagePack;

namespace PelteRa.Assessment.Core.Fit
{
    /// <summary>
    /// Represents the data model for MIL-217 fit calculations.
    /// </summary>
    /// <remarks>The model currently holds no data.</remarks>
    [MessagePackObject(false)]
    public sealed class MIL217_DataModel
    {
    }
}
