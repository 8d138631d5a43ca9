namespace PelteRa.Services.Identity;

/// <summary>
/// The signer declined a signing ceremony, such as dismissing the unlock
/// prompt.
/// </summary>
public sealed class SigningCancelledException : OperationCanceledException
{
    /// <summary>
    /// It derives from OperationCanceledException, so callers that treat cancellation generically
    /// also catch it.
    /// </summary>
    public SigningCancelledException() : base("Signing was cancelled.")
    {
    }
}
