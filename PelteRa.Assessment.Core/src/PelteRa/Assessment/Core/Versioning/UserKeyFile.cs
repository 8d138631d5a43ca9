namespace PelteRa.Assessment.Core.Versioning;

/// <summary>
/// A user's keys, in its own file: the enrolments plus the user the keys authenticate.
/// Older files without a user id deserialize with <see cref="UserId"/> left empty.
/// </summary>
public sealed record UserKeyFile(string? UserId, IReadOnlyList<KeyEnrollment> Keys);
