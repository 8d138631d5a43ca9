/*
 * Checks that LicenseVerifier refuses four kinds of bad licence text and reports an error with the
 * expected prefix. Each case makes a new P-256 CA and a signing certificate issued by it, and
 * hands both to the verifier. It then passes in a non-XML string, an unsigned licence, a correctly
 * signed licence altered after signing, or a licence signed by a key with no certificate. Sign
 * builds the signed licences by adding an XML signature inside FeatureLicense that covers the Data
 * element.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Vallarix.LMS.NodeInfo;

namespace Vallarix.LMS.LicenseVerification.Tests;

/// <summary>
/// Every licence here is refused: the certificates are made by the test for this verifier only, and
/// every signed licence is altered or signed by a key the verifier does not hold.
/// </summary>
public class LicenseVerifierTests
{
    /// <summary>
    /// The signature reference "#x-LIC-1" in Sign points at this id attribute, so the two must
    /// change together.
    /// </summary>
    private const string DATA =
        "<Data id=\"x-LIC-1\"><LicenseType>Node-Locked</LicenseType><FeatureId>feature</FeatureId>" +
        "<LockStart>2024-01-01 00:00:00Z</LockStart><LockEnd>2024-01-02 00:00:00Z</LockEnd>" +
        "<NodeId>0:AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=</NodeId></Data>";

    /// <summary>
    /// Read once, so both certificates share a validity window from one day before this moment to
    /// one day after it.
    /// </summary>
    private static readonly DateTimeOffset s_now = DateTimeOffset.UtcNow;

    [Theory]
    [InlineData("NotALicence", "Invalid license format: ")]
    [InlineData("Unsigned", "Invalid license format: Invalid signature")]
    [InlineData("Altered", "Error validating license: License verification failure")]
    [InlineData("ForeignSigner", "Error validating license: Verification certificate not found")]
    public void RefusesLicenceWithItsError(string kind, string expectedError)
    {
        using ECDsa caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using ECDsa signingKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using ECDsa foreignKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The verifier holds the CA and the signing certificate, but nothing for foreignKey.
        X509Certificate2 ca = MakeCa(caKey);
        var verifier = new LicenseVerifier([ca, MakeSigningCertificate(signingKey, ca)]);

        // For Altered, the licence is signed with the trusted key and its FeatureId is changed
        // afterwards, so the digest over Data no longer matches. The default case signs with
        // foreignKey, whose key identifier matches no certificate the verifier holds.
        string licence = kind switch
        {
            "NotALicence" => "this is not a licence",
            "Unsigned" => $"<FeatureLicense>{DATA}</FeatureLicense>",
            "Altered" => Sign(signingKey).Replace("<FeatureId>feature<", "<FeatureId>other<"),
            _ => Sign(foreignKey),
        };

        var result = verifier.VerifyLicense(licence, new ComputerInfo("cpu", "board", "disk", "nic"), out string? error);

        Assert.Null(result);
        // StartsWith lets the verifier append detail after the prefix, such as the parse message
        // after "Invalid license format: ".
        Assert.StartsWith(expectedError, error);
    }

    private static X509Certificate2 MakeCa(ECDsa key)
    {
        var request = new CertificateRequest("CN=Test CA", key, HashAlgorithmName.SHA256);
        // A critical extension marks this certificate as a CA with no path length limit.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
        // The signing certificate's Authority Key Identifier is later copied from this identifier.
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        return request.CreateSelfSigned(s_now.AddDays(-1), s_now.AddDays(1));
    }

    private static X509Certificate2 MakeSigningCertificate(ECDsa key, X509Certificate2 ca)
    {
        var request = new CertificateRequest("CN=Test Signing", key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        // Only the CA's key identifier goes into the Authority Key Identifier (no issuer name or
        // serial), which links this certificate to the CA.
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        // The serial number bytes are 1, 2, 3. The validity window equals the CA's, and Create
        // requires it to lie within the issuer's.
        return request.Create(ca, s_now.AddDays(-1), s_now.AddDays(1), [1, 2, 3]);
    }

    /// <summary>
    /// Signs the Data element with the key, naming the key by its Subject Key Identifier.
    /// </summary>
    private static string Sign(ECDsa key)
    {
        var xmlDoc = new XmlDocument();
        xmlDoc.LoadXml($"<FeatureLicense>{DATA}</FeatureLicense>");
        var signedXml = new SignedXml(xmlDoc) { SigningKey = key };
        signedXml.SignedInfo!.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256";
        // Only the element with this id is digested, using SHA-256, so any edit to the content of
        // Data breaks verification.
        signedXml.AddReference(new Reference("#x-LIC-1") { DigestMethod = SignedXml.XmlDsigSHA256Url });
        var keyData = new KeyInfoX509Data();
        // The identifier is computed from the public key the same way the certificates'
        // identifiers are made. For signingKey it matches the signing certificate, and for
        // foreignKey it matches nothing.
        keyData.AddSubjectKeyId(new X509SubjectKeyIdentifierExtension(new PublicKey(key), false).SubjectKeyIdentifierBytes.ToArray());
        signedXml.KeyInfo = new KeyInfo();
        signedXml.KeyInfo.AddClause(keyData);
        signedXml.ComputeSignature();
        // The signature element is appended inside FeatureLicense next to Data, only after the
        // signature has been computed.
        xmlDoc.DocumentElement!.AppendChild(signedXml.GetXml());
        return xmlDoc.OuterXml;
    }
}
