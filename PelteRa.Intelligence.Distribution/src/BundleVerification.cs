/*
 * Outcome of a bundle check: a success flag plus an optional reason, null by default.
 */
namespace PelteRa.Intelligence.Distribution;

public sealed record BundleVerification(bool Ok, string? Reason = null);
