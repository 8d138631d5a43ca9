using PelteRa.Intelligence.Core.Model;

namespace PelteRa.Intelligence.Sources.Adapters;

/// <summary>
/// Maps ecosystem strings (advisory/OSV style) to the version scheme they should be compared under.
/// </summary>
public static class EcosystemSchemeMap
{
    /// <summary>The <c>IVersionScheme</c> id an ecosystem compares under; generic when unrecognised.</summary>
    public static string For(string ecosystem)
    {
        // Only the part before the first colon counts, so "Debian:12" maps to "deb". Null is
        // treated as empty and maps to generic.
        string key = (ecosystem ?? string.Empty).Split(':')[0].Trim().ToLowerInvariant();
        // Matching is on the lowercased key, so "PyPI" and "pypi" both give "pep440"; "Rocky
        // Linux" still needs its space.
        return key switch
        {
            "pypi" or "pip" => "pep440",
            "go" or "golang" => "go",
            "maven" => "maven",
            "npm" or "crates.io" or "rust" or "packagist" or "composer" or "nuget" or "hex" or "erlang"
                or "pub" or "dart" or "swift" => "semver",
            "debian" or "ubuntu" => "deb",
            "redhat" or "almalinux" or "suse" or "opensuse" or "rocky linux" or "red hat" => "rpm",
            _ => "generic",
        };
    }
}
