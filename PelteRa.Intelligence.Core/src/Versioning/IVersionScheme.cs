/*
 * Contract for one version format: test whether a version parses, then place it against a range.
 */
using PelteRa.Intelligence.Core.Model;

namespace PelteRa.Intelligence.Core.Versioning;

public interface IVersionScheme
{
    string Name { get; }
    bool CanParse(string version);
    VersionCompare Evaluate(string version, VersionRange range);
}
