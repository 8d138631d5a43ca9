/*
 * Presents a DateTime attribute's initial value as a date-only value in the user's local calendar.
 * The stored form goes through DateTimeAttributeFormat in both directions.
 */
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.ViewModels.Common.EditionContexts;
using System;

namespace PelteRa.ViewModels.Common.Configuration.Attributes.Definitions
{
    public sealed class DateTimeAttributeDefinitionVM : AttributeDefinitionVM<DateTime>
    {
        #region Public data

        /// <summary>
        /// The getter returns null for an unset value; otherwise it converts to UTC, then to local
        /// time, and drops the time of day. The setter stores Unset for null; otherwise it stores
        /// the local midnight of the chosen date, converted with ToUtc.
        /// </summary>
        public DateTime? InitialDate
        {
            get
            {
                if (!DateTimeAttributeFormat.IsSet(InitialValue))
                {
                    return null;
                }
                var utc = DateTimeAttributeFormat.ToUtc(InitialValue);
                var local = utc.ToLocalTime();
                return local.Date;
            }
            set
            {
                if (Nullable.Equals(InitialDate, value))
                    return;
                
                InitialValue = value is null ? DateTimeAttributeFormat.Unset : DateTimeAttributeFormat.ToUtc(DateTime.SpecifyKind(value.Value.Date, DateTimeKind.Local));
                
                OnPropertyChanged();
            }
        }

        #endregion // Public data

        #region Internal methods

        internal DateTimeAttributeDefinitionVM(IAttributeDefinition model)
            : base(model)
        {
        }

        #endregion // Internal methods
    }
}
