/*
 * The dialog is seeded with an auto-id pattern and scope, and both are read back from its
 * properties after ShowDialog.
 */
using PelteRa.Models.Common.Attributes.Definitions;

namespace PelteRa.Services.Configuration;

public interface IAutoIdConfigurationDialogCreator
{
    IAutoIdConfigurationDialog CreateDialog(string pattern, EAutoIdScope scope);
}

public interface IAutoIdConfigurationDialog
{
    string Pattern { get; }
    EAutoIdScope Scope { get; }
    bool? ShowDialog();
}
