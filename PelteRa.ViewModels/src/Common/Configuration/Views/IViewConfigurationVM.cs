/*
 * Exposes a saved view's read-only name and description, plus a settable default flag.
 */
namespace PelteRa.ViewModels.Common.Configuration.Views;

public interface IViewConfigurationVM
{
    string Name { get; }

    string Description { get; }

    bool IsDefault { get; set; }
}
