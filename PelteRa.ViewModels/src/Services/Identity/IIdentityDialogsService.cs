/*
 * Two parameterless services, each opening one dialog: signing identity or ClmsLink.
 */
namespace PelteRa.ViewModels.Services.Identity;

public interface ISigningIdentityDialogService
{
    void ShowSigningIdentity();
}

public interface IClmsLinkDialogService
{
    void ShowClmsLink();
}
