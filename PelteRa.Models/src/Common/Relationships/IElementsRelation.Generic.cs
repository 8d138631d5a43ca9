using PelteRa.Models.Common.Elements;

namespace PelteRa.Models.Common.Relationships
{
    /// <summary>
    /// Elements relation whose type is of the given relation type.
    /// </summary>
    public interface IElementsRelation<out TType> : IElementsRelation, IElement<TType> where TType : IElementsRelationType
    {
    }
}
