/*
 * Base identity contract: a Guid, a ReferenceId and property-change notification.
 */
using System.ComponentModel;

namespace PelteRa.Models.Common.Identification
{
    public interface IIdentifiable : INotifyPropertyChanged
    {
        Guid UniqueId { get; }

        ReferenceId ReferenceId { get; }
    }
}
