namespace PelteRa.ViewModels.Services.Versioning;

/// <summary>
/// How a documented-history checkpoint dialog closed — metadata was recorded, or
/// the checkpoint was deferred to the next commit.
/// </summary>
public enum ECheckpointResult
{
    Recorded,
    /// <summary>
    /// Only two outcomes; there is no separate cancel value.
    /// </summary>
    Deferred
}
