/*
 * Immutable record of one signer's approval of a baseline, with optional key, vetting, waiver and
 * delegation references.
 */
using System;

namespace PelteRa.Assessment.Core.Versioning;

public sealed record ApprovalRecord(
    string Role,
    string Name,
    string Intent,
    DateTimeOffset SignedUtc,
    string Method,
    string Signature,
    string? KeyId = null,
    string? Vetting = null,
    string? WaiverId = null,
    string? DelegationId = null);
