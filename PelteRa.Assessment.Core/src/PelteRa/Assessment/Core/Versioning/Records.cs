/*
 * Declares enums for document state, seal status, signing tier, vetting, key validity and chain
 * trust, each with explicit values that start at zero and rise by one.
 */
namespace PelteRa.Assessment.Core.Versioning;

public enum EDocumentState
{
    Draft = 0,
    InReview = 1,
    Approved = 2,
}

public enum ESealStatus
{
    Unsigned = 0,
    Intact = 1,
    Broken = 2,
}

public enum ESigningTier
{
    Claimed = 0,
    LocalPassphrase = 1,
    DpapiCng = 2,
    TpmHello = 3,
    HardwareToken = 4,
    PkiCert = 5,
}

public enum EVetting
{
    SelfEnrolled = 0,
    SiteManagerVetted = 1,
    ThirdPartyVetted = 2,
}

public enum EKeyValidity
{
    Unknown = 0,
    NotYetEnrolled = 1,
    Valid = 2,
    Revoked = 3,
    Expired = 4,
}

public enum EChainTrust
{
    MachineTrusted = 0,
    EnrollmentTrusted = 1,
    Untrusted = 2,
}
