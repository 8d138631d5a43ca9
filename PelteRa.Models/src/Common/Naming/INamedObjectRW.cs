/*
 * Adds a settable Name, hiding the read-only one with new, plus change notification.
 */
using System.ComponentModel;

namespace PelteRa.Models.Common.Naming
{
    public interface INamedObjectRW : INamedObjectRO, INotifyPropertyChanged
    {
        new string Name { get; set; }
    }
}
