/*
 * Computed attribute definition with no typed initial value. SetInitialValueError is left empty,
 * so no initial-value error is ever recorded for it.
 */
using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.ViewModels.Common.EditionContexts;
using PelteRa.ViewModels.Common.Errors;

namespace PelteRa.ViewModels.Common.Configuration.Attributes.Definitions
{
    public sealed class ComputedAttributeDefinitionVM : AttributeDefinitionVM
    {
        #region Internal methods

        internal ComputedAttributeDefinitionVM(IAttributeDefinition model)
            : base(model)
        {
        }

        #endregion // Internal methods

        #region Private methods

        private protected override void SetInitialValueError(DocumentErrorInfo? errorInfo)
        {
        }

        #endregion // Private methods
    }
}
