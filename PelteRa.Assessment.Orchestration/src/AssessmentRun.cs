using PelteRa.Assessment.Orchestration.Providers;

namespace PelteRa.Assessment.Orchestration;

/// <summary>One complete assessment: inputs, everything the model said and did, and the final document.</summary>
public sealed record AssessmentRun(
    IReadOnlyList<string> ActivatedSkills,
    string SystemPrompt,
    string FinalAnswer,
    IReadOnlyList<ChatMessage> Transcript,
    string WorkingDirectory);
