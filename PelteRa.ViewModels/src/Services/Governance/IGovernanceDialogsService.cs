namespace PelteRa.ViewModels.Services.Governance;

/// <summary>
/// All governance dialogs are scoped to a repository root path.
/// </summary>
public interface IPolicyEditorDialogService
{
    void ShowPolicyEditor(string repoRoot);
}

public interface IEffectivePolicyDialogService
{
    /// <summary>
    /// projectRelativePath is resolved against repoRoot.
    /// </summary>
    void ShowEffectivePolicy(string repoRoot, string projectRelativePath);
}

public interface IDelegateAccessDialogService
{
    void ShowDelegateAccess(string repoRoot);
}

public interface IPendingSignaturesDialogService
{
    void ShowPendingSignatures(string repoRoot);
}

public interface IWaiverDialogService
{
    /// <summary>
    /// Only RequestWaiver returns a result; the other governance dialogs are display only.
    /// </summary>
    void ShowWaivers(string repoRoot);

    /// <summary>
    /// Prompts for a dated, reasoned waiver after a waivable refusal and records it.
    /// Returns the recorded waiver's id, or null when the user cancels.
    /// </summary>
    string? RequestWaiver(string repoRoot, string capability, string scope, string refusal);
}
