/*
 * The five baseline wizard steps, declared from Scope through Seal.
 */
namespace PelteRa.ViewModels.Dialogs.Versioning;

public enum EBaselineWizardStep
{
    Scope,
    Name,
    Contents,
    Sign,
    Seal
}
