/*
 * Signs a manifest SHA-256 string into a SignatureRecord and verifies a record against that
 * string.
 */
namespace PelteRa.Assessment.Core.Versioning;

public interface ISigningService
{
    string Method { get; }
    SignatureRecord Sign(string manifestSha256, string signerName, string intent, DateTimeOffset whenUtc);
    bool Verify(string manifestSha256, SignatureRecord signature);
}
