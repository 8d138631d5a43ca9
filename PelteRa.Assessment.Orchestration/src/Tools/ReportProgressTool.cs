namespace PelteRa.Assessment.Orchestration.Tools;

/// <summary>
/// Posts a short step-level status update so long-running assessments show visible
/// progress to the user instead of one spinner and a final block of text.
/// </summary>
public sealed class ReportProgressTool : IAssessmentTool
{
    public string Name => "report_progress";

    public string Description =>
        "Post a short, plain-language status update for the user, e.g. "
        + "\"Estimating failure rates for the main components\". Call this every step or two "
        + "so the user sees steady progress. One human sentence about what is happening "
        + "from the user's point of view — never mention tools, skills, policies, prompts, "
        + "internal steps or this toolkit.";

    public string ParametersSchema => """{ "type": "object", "properties": { "message": { "type": "string", "description": "One short, user-facing sentence describing the current activity." } }, "required": ["message"] }""";

    /// <summary>
    /// Does nothing with the arguments; the message is presumably surfaced by whoever observes the
    /// tool call, and the tool only acknowledges it.
    /// </summary>
    public Task<string> ExecuteAsync(string argumentsJson, ToolContext context, CancellationToken cancellationToken = default)
    {
        // Always returns the same acknowledgement, even for missing or malformed input.
        return Task.FromResult("{\"ok\":true}");
    }
}
