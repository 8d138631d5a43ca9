/*
 * Integer attribute definition that exposes the model's minimum and maximum and forwards their
 * change notifications.
 */
using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.ViewModels.Common.EditionContexts;

namespace PelteRa.ViewModels.Common.Configuration.Attributes.Definitions
{
    public sealed class IntegerAttributeDefinitionVM : AttributeDefinitionVM<int>
    {
        #region Public data
        
        public int MinValue => Model.MinValue;
        public int MaxValue => Model.MaxValue;

        #endregion // Public data

        #region Internal methods

        internal IntegerAttributeDefinitionVM(IAttributeDefinition model)
            : base(model)
        {
        }

        #endregion // Internal methods

        #region Private methods

        /// <summary>
        /// Only MinValue and MaxValue changes are re-raised, under this view model's names; any
        /// other property is ignored.
        /// </summary>
        private protected override void OnModelPropertyChangedEvent(string propertyName)
        {
            switch (propertyName)
            {
                case nameof(IIntegerAttributeDefinition.MinValue):
                    OnPropertyChanged(nameof(MinValue));
                    break;
                case nameof(IIntegerAttributeDefinition.MaxValue):
                    OnPropertyChanged(nameof(MaxValue));
                    break;
            }
        }

        /// <summary>
        /// The typed view of the model; the cast throws if the model is not an
        /// IIntegerAttributeDefinition.
        /// </summary>
        private new IIntegerAttributeDefinition Model => (IIntegerAttributeDefinition)base.Model;
        #endregion // Private methods
    }
}
