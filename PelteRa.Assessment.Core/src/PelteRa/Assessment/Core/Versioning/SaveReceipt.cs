using System;

namespace PelteRa.Assessment.Core.Versioning;

/// <summary>Signed Save/Save As mutation receipt.</summary>
/// <param name="Actor">Actor responsible for the signed save mutation.</param>
/// <param name="SavedUtc">Timestamp of the receipt.</param>
/// <param name="Method">Actor identity method used for the receipt.</param>
/// <param name="KeyId">OpenPGP signing key fingerprint, when key-backed signing was used.</param>
/// <param name="Vetting">Key vetting level, when key-backed signing was used.</param>
/// <param name="Signature">Signature attesting this mutation.</param>
public sealed record SaveReceipt(
    string Actor,
    DateTimeOffset SavedUtc,
    string Method,
    string? KeyId,
    string? Vetting,
    string Signature);
