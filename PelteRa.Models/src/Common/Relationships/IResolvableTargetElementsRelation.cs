/*
 * Internal element relation whose target is resolved through an ILocalLocater, or detached with a
 * flag saying whether the target is broken.
 */
using PelteRa.Models.Common.Identification;

namespace PelteRa.Models.Common.Relationships
{
    internal interface IResolvableTargetElementsRelation : IElementsRelation
    {
        void ResolveTarget(ILocalLocater localLocater);

        void DetachTarget(bool isTargetBroken);
    }
}
