using PelteRa.Intelligence.Core.Model;

namespace PelteRa.Intelligence.Core.Versioning
{
    /// <summary>
    /// A single OSV-style affected-version range. Endpoint semantics (OSV
    /// <c>"type": "SEMVER"</c>): a missing <c>introduced</c> means every
    /// earlier version is affected; a missing <c>fixed</c> means no fix is
    /// known yet (still vulnerable); <c>lastAffected</c> replaces <c>fixed</c>
    /// for ranges that end at the last vulnerable version rather than at a
    /// fix. <c>wildcard</c> marks an affected range whose bounds are not
    /// recorded.
    /// </summary>
    public sealed record VersionRange
    {
        public string? IntroducedInclusive { get; init; }
        public string? FixedExclusive { get; init; }
        public string? LastAffectedInclusive { get; init; }
        public bool Wildcard { get; init; }
        /// <summary>
        /// True only when no bound is recorded and the range is not a wildcard, meaning every
        /// version is affected.
        /// </summary>
        public bool Unbounded =>
            !Wildcard && FixedExclusive is null && LastAffectedInclusive is null
                      && IntroducedInclusive is null;
        public string SchemeName { get; init; } = string.Empty;

        /// <summary>
        /// Matches exactly one version by using it as both the inclusive lower bound and the last
        /// affected version, e.g. "1.2.3" to "1.2.3".
        /// </summary>
        public static VersionRange Exactly(string version, string schemeName) =>
            new() { IntroducedInclusive = version, LastAffectedInclusive = version,
                    SchemeName = schemeName };

        public static VersionRange IntroducedFixed(string introduced,
            string fixedExclusive, string schemeName) =>
            new() { IntroducedInclusive = introduced, FixedExclusive = fixedExclusive,
                    SchemeName = schemeName };
    }

    /// <summary>
    /// Selects an <see cref="IVersionScheme"/> by scheme name. Ranges with an
    /// unknown or missing scheme are evaluated with
    /// <see cref="GenericVersionScheme"/>.
    /// </summary>
    public sealed class VersionSchemeRegistry
    {
        private readonly Dictionary<string, IVersionScheme> m_schemes =
            new(StringComparer.OrdinalIgnoreCase);
        private readonly IVersionScheme m_fallback;

        public VersionSchemeRegistry(IEnumerable<IVersionScheme>? schemes = null)
        {
            m_fallback = new GenericVersionScheme();
            Register(new SemVerScheme());
            Register(new GoVersionScheme());
            Register(new Pep440VersionScheme());
            Register(new DebianVersionScheme());
            Register(new RpmVersionScheme());
            Register(new MavenVersionScheme());
            Register(m_fallback);

            // Caller schemes are registered after the built-ins so that they can override them.
            if (schemes is not null)
            {
                foreach (var s in schemes)
                {
                    Register(s);
                }
            }
        }

        /// <summary>
        /// Registration is last-wins per name, compared ignoring case, so a caller-supplied scheme
        /// named like a built-in one replaces it.
        /// </summary>
        public void Register(IVersionScheme scheme) => m_schemes[scheme.Name] = scheme;

        /// <summary>
        /// Returns null for an empty or unregistered name rather than the fallback, so callers can
        /// tell a known scheme from an unknown one.
        /// </summary>
        public IVersionScheme? Resolve(string? schemeName) =>
            schemeName is not null && schemeName.Length > 0
            && m_schemes.TryGetValue(schemeName, out var scheme)
                ? scheme
                : null;

        /// <summary>
        /// Never throws on an unknown scheme name: an empty, missing or unregistered name is
        /// evaluated with the generic fallback instead.
        /// </summary>
        public VersionCompare Evaluate(string version, VersionRange range) =>
            (Resolve(range.SchemeName) ?? m_fallback).Evaluate(version, range);
    }
}
