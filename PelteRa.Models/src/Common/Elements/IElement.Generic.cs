using PelteRa.Models.Common.Attributes.Values;
using PelteRa.Models.Common.Identification;
using PelteRa.Models.Common.Versioning;
using Utilities.DotNet.Collections.Observables;

namespace PelteRa.Models.Common.Elements
{
    /// <summary>
    /// Defines a single element of a certain type within the document.
    /// </summary>
    public interface IElement<out TType> : IElement where TType : IElementType
    {
        /// <summary>
        /// Type information for this element.
        /// </summary>
        new TType Type { get; }

        /// <summary>
        /// The explicit default implementation exposes the typed Type through the untyped
        /// interface, so implementers need only one Type property.
        /// </summary>
        IElementType IElement.Type => Type;
    }
}
