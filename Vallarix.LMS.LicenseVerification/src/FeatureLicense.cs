using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using Vallarix.LMS.LicenseVerification.I18N;
using Vallarix.LMS.NodeInfo;

namespace Vallarix.LMS.LicenseVerification;

/// <summary>
/// Represents a feature license
/// </summary>
public sealed partial class FeatureLicense
{
    /// <summary>
    /// Represents a license type
    /// </summary>
    public enum ELicenseType
    {
        /// <summary>
        /// License is bound to a specific computer
        /// </summary>
        NODE_LOCKED = 0,

        /// <summary>
        /// Unknown license type
        /// </summary>
        UNKNOWN
    }

    /// <summary>
    /// The "id" attribute must carry this prefix; it is stripped before the tag is checked, so
    /// LicenseTag never includes it.
    /// </summary>
    private const string ID_PREFIX = "x-";

    private readonly NodeId m_nodeId;

    /// <summary>
    /// Gets the license type
    /// </summary>
    public ELicenseType LicenseType { get; }

    /// <summary>
    /// Gets the tag for this license
    /// </summary>
    public string LicenseTag { get; }

    /// <summary>
    /// Gets the feature tag
    /// </summary>
    public string FeatureTag { get; }

    /// <summary>
    /// Gets the startig date of the license
    /// </summary>
    public DateTime LockStart { get; }

    /// <summary>
    /// Gets the expiration date of the license
    /// </summary>
    public DateTime LockEnd { get; }

    /// <summary>
    /// Gets the signature ID
    /// </summary>
    public string SignatureId { get; }

    /// <summary>
    /// Parsing only validates shape and fields; the signature and the device are checked by
    /// LicenseVerifier after construction. Every failure here is an ArgumentException with a
    /// localized message.
    /// </summary>
    internal FeatureLicense(XmlElement xmlElement)
    {
        // Get the root element
        if (xmlElement.Name != "FeatureLicense")
        {
            throw new ArgumentException(LibraryLocalizer.Localize("Invalid root XML element"));
        }

        // Get the license data
        XmlElement? dataElement = xmlElement["Data"] ?? throw new ArgumentException(LibraryLocalizer.Localize("Missing 'Data' XML element"));
        // GetAttribute returns an empty string when the attribute is absent, so empty covers both
        // missing and blank.
        string licenseTag = dataElement.GetAttribute("id");
        if (licenseTag == string.Empty)
        {
            throw new ArgumentException(LibraryLocalizer.Localize("Missing 'id' attribute"));
        }
        if (!licenseTag.StartsWith(ID_PREFIX))
        {
            throw new ArgumentException(LibraryLocalizer.Localize("Invalid 'id' attribute"));
        }

        // Remove the prefix
        licenseTag = licenseTag[ID_PREFIX.Length..];
        // Checked after removing the prefix, so an id of exactly the prefix leaves an empty tag
        // and fails the regex.
        CheckLicenseId(licenseTag);
        LicenseTag = licenseTag;

        // Get the license type element
        string licenseTypeText = (dataElement["LicenseType"] ?? throw new ArgumentException(LibraryLocalizer.Localize("Missing 'LicenseType' XML element"))).InnerText;
        if (string.IsNullOrEmpty(licenseTypeText))
        {
            throw new ArgumentException(LibraryLocalizer.Localize("Invalid 'LicenseType' value"));
        }
        // Any text other than the one recognised value still parses, yielding UNKNOWN rather than
        // an error.
        LicenseType = DecodeLicenseType(licenseTypeText);

        // Get the feature ID
        XmlElement featureIdElement = dataElement["FeatureId"] ?? throw new ArgumentException(LibraryLocalizer.Localize("Missing 'FeatureId' XML element"));
        FeatureTag = featureIdElement.InnerText;
        if (string.IsNullOrEmpty(FeatureTag))
        {
            throw new ArgumentException(LibraryLocalizer.Localize("Invalid 'FeatureId' value"));
        }

        // Get the start date and the expire date
        if (DateTime.TryParseExact((dataElement["LockStart"] ?? throw new ArgumentException(LibraryLocalizer.Localize("Missing 'LockStart' XML element"))).InnerText, "u", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime lockStart))
        {
            // Format "u" expects the universal sortable pattern ending in 'Z', for example
            // 2024-05-01 10:00:00Z; the styles keep the result in UTC.
            LockStart = lockStart;
        }
        else
        {
            throw new ArgumentException(LibraryLocalizer.Localize("Invalid 'LockStart' value"));
        }

        // No ordering between LockStart and LockEnd is enforced here.
        if (DateTime.TryParseExact((dataElement["LockEnd"] ?? throw new ArgumentException(LibraryLocalizer.Localize("Missing 'LockEnd' XML element"))).InnerText, "u", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime lockEnd))
        {
            LockEnd = lockEnd;
        }
        else
        {
            throw new ArgumentException(LibraryLocalizer.Localize("Invalid 'LockEnd' value"));
        }

        // Get the node ID
        string storedNodeId = (dataElement["NodeId"] ?? throw new ArgumentException(LibraryLocalizer.Localize("Missing 'NodeId' XML element"))).InnerText;
        if (string.IsNullOrEmpty(storedNodeId))
        {
            throw new ArgumentException(LibraryLocalizer.Localize("Invalid 'NodeId' value"));
        }
        // Decoding is done now so a malformed node ID rejects the whole document before any
        // signature work.
        m_nodeId = DecodeNodeId(storedNodeId);

        // Get the signature ID
        string? signatureId = xmlElement["Signature"]?["SignatureValue"]?.InnerText;
        // The signature value's text is kept as SignatureId; only its presence is checked here,
        // not its validity.
        if (string.IsNullOrEmpty(signatureId))
        {
            throw new ArgumentException(LibraryLocalizer.Localize("Invalid signature"));
        }
        SignatureId = signatureId;
    }

    /// <summary>
    /// Checks if this license applies to the specified device
    /// </summary>
    internal bool CheckDevice(INodeInfo nodeInfo)
    {
        // A node that cannot report its ID never matches any licence.
        NodeId? currentNodeId = nodeInfo.NodeId;
        if (currentNodeId is null)
        {
            return false;
        }

        return m_nodeId.Equals(currentNodeId);
    }

    /// <summary>
    /// Decodes a license type
    /// </summary>
    private static ELicenseType DecodeLicenseType(string licenseTypeText)
    {
        // Exact, case-sensitive comparison.
        return licenseTypeText == "Node-Locked" ? ELicenseType.NODE_LOCKED : ELicenseType.UNKNOWN;
    }

    /// <summary>
    /// Decodes a node ID
    /// </summary>
    private static NodeId DecodeNodeId(string storedNodeId)
    {
        // Expected form is "<type>:<value>"; for example "0:abc" gives type "0" and value "abc".
        Match match = NodeIdRegex().Match(storedNodeId);
        if (!match.Success)
        {
            throw new ArgumentException(LibraryLocalizer.Localize("Invalid node ID format"));
        }

        // Only type "0" is accepted, and as text, so "00" is rejected.
        if (match.Groups[1].Value != "0")
        {
            throw new ArgumentException(LibraryLocalizer.Localize("Invalid node ID type"));
        }

        // The value part may be empty, since the pattern allows ".*" after the colon.
        return new NodeId(match.Groups[2].Value);
    }

    /// <summary>
    /// Checks the license ID format
    /// </summary>
    private static void CheckLicenseId(string licenseId)
    {
        if (!LicenseIdCheckRegex().IsMatch(licenseId))
        {
            throw new ArgumentException(LibraryLocalizer.Localize("Invalid license ID"));
        }
    }

    /// <summary>
    /// Letters, digits and hyphens only, at least one character.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9-]+$")]
    private static partial Regex LicenseIdCheckRegex();

    [GeneratedRegex("^([0-9]+):(.*)$")]
    private static partial Regex NodeIdRegex();
}
