using PelteRa.Models.Common.Elements;

namespace PelteRa.Models.Common.Documents
{
    /// <summary>
    /// Document whose configuration, being its element type, is of the given configuration type.
    /// </summary>
    public interface IDocument<out TConfig> : IDocument, IElement<TConfig> where TConfig : IDocumentConfig
    {
    }
}
