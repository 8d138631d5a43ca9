namespace PelteRa.Intelligence.Core.Model;

public enum Confidentiality { Public, Internal, Confidential, Secret }

public enum TrustTier { T1, T2, T3, T4 }

public enum SignatureStatus { Verified, Unsigned, Failed, NotApplicable }

public enum ParseStatus { Ok, Partial, Failed }

public enum ClaimKind { Description, Cvss, Affected, Remediation, Reference, ExploitIntel }

/// <summary>
/// AliasType and FindingType share names but are separate enums; their numeric values differ.
/// </summary>
public enum AliasType
{
    Cve, Ghsa, Osv, Vendor, Cert, Erratum, Internal,
    Ssv,
}

/// <summary>
/// Unknown comes first, so a new finding starts untyped and CanonicalMerge takes the type of its first
/// source.
/// </summary>
public enum FindingType { Unknown, Cve, Ghsa, Osv, Csaf, Vendor, Erratum, Internal }

public enum CveRequestStatus { None, Requested, Reserved, Published }

public enum ReproductionStatus { Unconfirmed, Reproduced, Intermittent }

public enum VexStatus { NotAffected, Affected, Fixed, UnderInvestigation }

public enum ExploitState { None, Poc, Functional, Active, Weaponised }

public enum FindingIndexKind { Cpe, Purl, Hardware, Stepping, Ecosystem, PackageName, Supplier }

public enum FindingState { Active, Withdrawn, Rejected, Superseded }

/// <summary>
/// Members are listed from exact identifier matches down to fuzzy and semantic ones.
/// </summary>
public enum MatchMethod
{
    SupplierIdVersion,
    PurlVersion,
    CpeVersion,
    VendorPartFirmwareStepping,
    EcosystemNameVersion,
    HashCommit,
    SupplierAlias,
    FuzzyName,
    Semantic,
    ManualConfirmed,
    SwidTag,
}

public enum SourceConfidence { Low, Medium, High, Authoritative }

/// <summary>
/// Unknown and Incomparable are distinct outcomes beside the range positions Below, InRange and
/// Above.
/// </summary>
public enum VersionCompare { Below, InRange, Above, Unknown, Incomparable }
