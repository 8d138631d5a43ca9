/*
 * An identifiable that also exposes an optional enclosing identifiable as its id context.
 */
using System.ComponentModel;

namespace PelteRa.Models.Common.Identification
{
    public interface INestedIdentifiable : IIdentifiable, INotifyPropertyChanged
    {
        IIdentifiable? IdContext { get; }
    }
}
