using System.Globalization;

namespace PelteRa.Assessment.Core.Versioning;

/// <summary>A status with the headline and sentence that state what a seal means.</summary>
public sealed record SealVerdict(ESealStatus Status, string Headline, string Sentence);

public static class SignatureSeal
{
    public const string HEADLINE_UNSIGNED = "Not signed";
    public const string HEADLINE_INTACT = "Seal intact";
    public const string HEADLINE_BROKEN = "Seal broken";

    /// <summary>The seal a version carries. The app knows whether anyone signed, whether the snapshot changed
    /// since, and whether each signature still verifies against it; the words are the core's.</summary>
    public static SealVerdict Evaluate(int approvalCount, bool contentChanged, bool signaturesVerified)
    {
        // Zero or a negative count reads as unsigned, whatever the other flags say.
        if (approvalCount <= 0)
        {
            return new SealVerdict(ESealStatus.Unsigned, HEADLINE_UNSIGNED, "Not signed yet.");
        }

        // A content change is reported before signature failure, since changed content explains
        // why signatures would not verify.
        if (contentChanged)
        {
            return new SealVerdict(ESealStatus.Broken, HEADLINE_BROKEN,
                "Changed after signing — the signatures below no longer apply.");
        }

        if (!signaturesVerified)
        {
            return new SealVerdict(ESealStatus.Broken, HEADLINE_BROKEN,
                "The signatures below could not be verified against this document.");
        }

        return new SealVerdict(ESealStatus.Intact, HEADLINE_INTACT,
            string.Format(CultureInfo.InvariantCulture, "Record intact — {0} signature(s) verified.", approvalCount));
    }
}
