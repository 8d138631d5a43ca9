namespace PelteRa.Models.Common.Identification
{
    public interface INestedIdentifiable<out TNestedId> : INestedIdentifiable
    {
        /// <summary>
        /// Typed form of the nested id; the explicit member below forwards to it so both views
        /// return the same value.
        /// </summary>
        new TNestedId NestedId { get; }

        object INestedIdentifiable.NestedId => NestedId;
    }
}
