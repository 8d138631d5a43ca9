// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.

using System.Security.Cryptography.Xml;

namespace Utilities.DotNet.Cryptography.XML;

/// <summary>
/// Helpers for <see cref="SignedXml"/>.
/// </summary>
public static class SignedXmlUtilities
{
    /// <summary>
    /// Gets the first Subject Key Identifier named in the X.509 data of the signature's key info, or
    /// null when there is none.
    /// </summary>
    public static ReadOnlyMemory<byte>? GetSubjectKeyIdentifierBytes(this SignedXml signedXml)
    {
        foreach (object clause in signedXml.KeyInfo ?? new KeyInfo())
        {
            if (clause is KeyInfoX509Data { SubjectKeyIds: { Count: > 0 } subjectKeyIds } && subjectKeyIds[0] is byte[] ski)
            {
                return ski;
            }
        }

        return null;
    }
}
