namespace PelteRa.Intelligence.Core.Indexing;

/// <summary>
/// Canonical identifier matching keys: identifiers trimmed and upper-cased; CPE reduced to its version-less
/// {part,vendor,product} base; PURL split into its version-less base and its version.
/// </summary>
public static class IdentifierKeys
{
    /// <summary>
    /// Null becomes an empty key rather than throwing.
    /// </summary>
    public static string Norm(string value)
    {
        return (value ?? string.Empty).Trim().ToUpperInvariant();
    }

    /// <summary>CPE 2.3 base = "cpe:2.3:part:vendor:product" (version/update stripped), lower-cased. Null if not a CPE.</summary>
    public static string? CpeBase(string? cpe)
    {
        if (string.IsNullOrWhiteSpace(cpe))
        {
            return null;
        }

        var trimmed = cpe.Trim();
        if (!trimmed.StartsWith("cpe:2.3:", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Parts with escaped colons would split wrongly here; only the first five fields are kept.
        var parts = trimmed.Split(':');
        // cpe : 2.3 : part : vendor : product : version : ...
        if (parts.Length < 5)
        {
            return null;
        }

        // Example: "cpe:2.3:a:Vendor:Prod:1.0:*" becomes "cpe:2.3:a:vendor:prod".
        return string.Join(":", new[] { parts[0], parts[1], parts[2], parts[3], parts[4] }).ToLowerInvariant();
    }

    /// <summary>PURL base (no version) = everything before '@' / query, lower-cased. Null if not a PURL.</summary>
    public static string? PurlBase(string? purl)
    {
        if (string.IsNullOrWhiteSpace(purl))
        {
            return null;
        }

        var value = purl.Trim();
        if (!value.StartsWith("pkg:", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var at = value.IndexOf('@');
        if (at >= 0)
        {
            value = value[..at];
        }

        var query = value.IndexOf('?');
        if (query >= 0)
        {
            value = value[..query];
        }

        return value.ToLowerInvariant();
    }

    /// <summary>Extracts the version segment of a PURL (after '@'), if present.</summary>
    public static string? PurlVersion(string? purl)
    {
        if (string.IsNullOrWhiteSpace(purl))
        {
            return null;
        }

        var at = purl.IndexOf('@');
        if (at < 0)
        {
            return null;
        }

        var rest = purl[(at + 1) ..];
        var query = rest.IndexOf('?');
        return query < 0 ? rest : rest[..query];
    }
}
