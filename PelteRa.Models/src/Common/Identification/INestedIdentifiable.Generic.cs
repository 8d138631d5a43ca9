namespace PelteRa.Models.Common.Identification
{
    public interface INestedIdentifiable<out TNestedId> : INestedIdentifiable
    {
        /// <summary>
        /// Typed form of the nested id.
        /// </summary>
        TNestedId NestedId { get; }
    }
}
