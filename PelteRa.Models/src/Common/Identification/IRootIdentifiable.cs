namespace PelteRa.Models.Common.Identification
{
    /// <summary>
    /// Identifiable at the top of an id hierarchy, such as a document; paths start from it.
    /// </summary>
    public interface IRootIdentifiable : IIdentifiable
    {
    }
}
