using System.Reflection;

namespace PelteRa.Assessment.Orchestration;

/// <summary>
/// Default skill library backed by skill content embedded into the Orchestration assembly.
/// </summary>
/// <remarks>
/// Embedded (rather than copied output files) so the orchestration library is self-contained:
/// consumers don't need loose skill files on the host.
/// </remarks>
public sealed class EmbeddedSkillLibrary : ISkillLibrary
{
    /// <summary>
    /// Ordinal comparison makes ids case-sensitive, so lookups must match resource-name casing
    /// exactly.
    /// </summary>
    private readonly Dictionary<string, string> m_byId = new(StringComparer.Ordinal);

    /// <summary>
    /// Initializes a new instance of the <see cref="EmbeddedSkillLibrary"/> class, caching every skill
    /// resource except the packaging README.
    /// </summary>
    /// <param name="concise">
    /// When true, load the condensed skills (.Skills.concise.*); otherwise the full skills (.Skills.full.*).
    /// </param>
    public EmbeddedSkillLibrary(bool concise = false)
    {
        // Only the chosen tier is loaded; a library built one way never serves the other tier's
        // content.
        var folder = concise ? ".Skills.concise." : ".Skills.full.";
        Assembly asm = typeof(EmbeddedSkillLibrary).Assembly;
        foreach (string name in asm.GetManifestResourceNames())
        {
            // The first occurrence of the folder marker decides where the id starts, so any
            // namespace prefix before it is ignored.
            int i = name.IndexOf(folder, StringComparison.Ordinal);
            if (i < 0 || !name.EndsWith(".md", StringComparison.Ordinal)) continue;
            // Id = resource name after the tier folder, minus ".md".
            string id = name.Substring(i + folder.Length, name.Length - (i + folder.Length) - 3);
            // Excluded case-insensitively, so it never shows up in AvailableIds.
            if (id.Equals("VENDORED", StringComparison.OrdinalIgnoreCase)) continue; // packaging README
            using Stream? s = asm.GetManifestResourceStream(name);
            // A name listed without a readable stream is skipped instead of failing construction.
            if (s is null) continue;
            using var r = new StreamReader(s);
            // If two resources yield the same id, the later one in enumeration order replaces the
            // earlier.
            m_byId[id] = r.ReadToEnd();
        }
    }

    /// <inheritdoc/>
    public string? TryGet(string skillId) => m_byId.TryGetValue(skillId, out string? c) ? c : null;

    /// <inheritdoc/>
    public IReadOnlyCollection<string> AvailableIds => m_byId.Keys;
}
