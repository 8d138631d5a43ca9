namespace PelteRa.ViewModels.Dialogs.Governance;

/// <summary>
/// A person offered in one of the governance dialogs' pickers.
/// </summary>
public sealed record PersonChoice(string UserId, string DisplayName);
