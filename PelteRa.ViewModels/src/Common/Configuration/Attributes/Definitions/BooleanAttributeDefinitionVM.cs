/*
 * Boolean attribute definition with a bool initial value, and no behaviour beyond the generic
 * base.
 */
using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.ViewModels.Common.EditionContexts;

namespace PelteRa.ViewModels.Common.Configuration.Attributes.Definitions
{
    public sealed class BooleanAttributeDefinitionVM : AttributeDefinitionVM<bool>
    {
        #region Internal methods

        internal BooleanAttributeDefinitionVM(IAttributeDefinition model)
            : base(model)
        {
        }

        #endregion // Internal methods
    }
}
