using PelteRa.Assessment.Orchestration.Providers;

namespace PelteRa.Assessment.Orchestration.Tools;

/// <summary>
/// Per-run working context: every tool artefact must land inside
/// <see cref="WorkingDirectory"/> so assessments stay isolated (the orchestration layer
/// owns this path, not the LLM).
/// </summary>
public sealed class ToolContext
{
    public string WorkingDirectory { get; }

    public ToolContext(string workingDirectory)
    {
        WorkingDirectory = workingDirectory;
        // Creating the folder here means tools can write without checking that it exists.
        Directory.CreateDirectory(workingDirectory);
    }

    /// <summary>Resolves a tool-supplied bare filename to a path inside the working directory.</summary>
    public string Resolve(string fileName)
    {
        // Strip any directory components the model may have invented — keep isolation.
        var safe = Path.GetFileName(fileName ?? string.Empty);
        // Path.GetFileName returns empty for a name ending in a separator; the raw name then goes
        // to Path.Combine and is not limited to a bare name.
        if (string.IsNullOrWhiteSpace(safe))
        {
            safe = fileName ?? string.Empty;
        }

        // Path.Combine drops WorkingDirectory if the second part is rooted, which the fallback
        // above can allow.
        return Path.Combine(WorkingDirectory, safe);
    }
}

/// <summary>
/// A callable assessment tool exposed to the LLM. Implementations are deterministic C#
/// over PelteRa.Assessment.Core.
/// </summary>
public interface IAssessmentTool
{
    /// <summary>Tool name as advertised to the model (snake_case).</summary>
    string Name { get; }

    /// <summary>One-line, model-facing description.</summary>
    string Description { get; }

    /// <summary>JSON Schema object for the tool arguments.</summary>
    string ParametersSchema { get; }

    /// <summary>Executes the tool with decoded JSON arguments, returning a compact JSON result string.</summary>
    Task<string> ExecuteAsync(string argumentsJson, ToolContext context, CancellationToken cancellationToken = default);

    /// <summary>Wire-shape spec for this tool.</summary>
    ToolSpec ToSpec() => new(Name, Description, ParametersSchema);
}

/// <summary>Ordered registry of <see cref="IAssessmentTool"/> instances.</summary>
public sealed class ToolRegistry
{
    private readonly Dictionary<string, IAssessmentTool> m_tools = new(StringComparer.Ordinal);

    public ToolRegistry Add(IAssessmentTool tool)
    {
        // A later tool with the same name replaces the earlier one.
        m_tools[tool.Name] = tool;
        return this;
    }

    public bool TryGet(string name, out IAssessmentTool tool) => m_tools.TryGetValue(name, out tool!);

    /// <summary>
    /// A null filter returns every tool in dictionary order; with a filter the order follows it and
    /// unknown names are skipped silently.
    /// </summary>
    public IReadOnlyList<ToolSpec> Specs(IReadOnlyList<string>? only = null)
    {
        if (only is null)
        {
            var all = new List<ToolSpec>(m_tools.Count);
            foreach (var tool in m_tools.Values)
            {
                all.Add(tool.ToSpec());
            }

            return all;
        }

        var filtered = new List<ToolSpec>(only.Count);
        foreach (var name in only)
        {
            if (m_tools.TryGetValue(name, out var tool))
            {
                filtered.Add(tool.ToSpec());
            }
        }

        return filtered;
    }
}
