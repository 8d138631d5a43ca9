/*
 * Anything with an optional IVersion, change notification and disposal.
 */
using System.ComponentModel;
using Utilities.DotNet.Services.Versioning;

namespace PelteRa.Models.Common.Versioning
{
    public interface IVersionable : INotifyPropertyChanged, IDisposable
    {
        IVersion? Version { get; }
    }
}
