using PelteRa.Intelligence.Core.Model;
using PelteRa.Intelligence.Core.Versioning;

namespace PelteRa.Intelligence.Core.Tests;

public class VersionRangeTests
{
    [Theory]
    [InlineData("semver", "1.0.0-rc.1", "0.9.0", "1.0.0", null, VersionCompare.InRange)]               // pre-release before its release
    [InlineData("semver", "1.0.0-alpha.10", "1.0.0-alpha.9", "1.0.0", null, VersionCompare.InRange)]   // numeric identifiers compare as numbers
    [InlineData("semver", "v2.0.0+build.7", "1.0.0", "2.0.0", null, VersionCompare.Above)]             // "v" and build ignored; fixed is exclusive
    [InlineData("semver", "1.2", "1.0.0", "2.0.0", null, VersionCompare.Unknown)]                      // not semver: unknown, not guessed
    [InlineData("go", "v1.4.0+incompatible", "v1.0.0", "v1.5.0", null, VersionCompare.InRange)]
    [InlineData("pep440", "1.0a1", "0.9", "1.0", null, VersionCompare.InRange)]
    [InlineData("deb", "1:0.9", null, "2.0", null, VersionCompare.Above)]                              // epoch outranks upstream
    [InlineData("deb", "1.0~rc1", null, "1.0", null, VersionCompare.InRange)]                          // tilde sorts first
    [InlineData("rpm", "1.10", "1.9", null, "1.10", VersionCompare.InRange)]                           // last-affected is inclusive
    [InlineData("maven", "1.0-SNAPSHOT", null, "1.0", null, VersionCompare.InRange)]
    [InlineData("no-such-scheme", "1.10", "1.9", "1.11", null, VersionCompare.InRange)]                // generic fallback, numeric segments
    [InlineData("generic", "1.0", "1.0-beta", null, null, VersionCompare.Incomparable)]                // a bad bound is not a bad version
    [InlineData("generic", "2.5", "1.0", null, null, VersionCompare.InRange)]                          // introduced only: no fix known yet
    [InlineData("semver", "1.0.0", "1.0.0", null, null, VersionCompare.InRange)]
    public void AffectedRangeEvaluatesUnderItsScheme(string scheme, string version, string? introduced, string? fixedVersion, string? lastAffected, VersionCompare expected)
    {
        var range = new AffectedRange("purl", "pkg:npm/left-pad", introduced, fixedVersion, lastAffected, false, scheme).ToRange();

        Assert.Equal(expected, new VersionSchemeRegistry().Evaluate(version, range));
    }
}
