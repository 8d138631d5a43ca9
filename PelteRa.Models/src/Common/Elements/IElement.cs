/*
 * Describes a document element as an identifiable, versionable object that exposes its type, a
 * read-only observable collection of attribute values and a short text summary.
 */
using PelteRa.Models.Common.Attributes.Values;
using PelteRa.Models.Common.Identification;
using PelteRa.Models.Common.Versioning;
using Utilities.DotNet.Collections.Observables;

namespace PelteRa.Models.Common.Elements
{
    public interface IElement : IIdentifiable, IVersionable, IContextLocater
    {
        IElementType Type { get; }

        IObservableReadOnlyCollection<IAttributeValue> AttributeValues { get; }

        [Obsolete("Will be removed in 2.4.0. Do not use this method anymore.")]
        string Overview { get; }
    }
}
