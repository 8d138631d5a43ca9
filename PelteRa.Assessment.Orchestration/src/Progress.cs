namespace PelteRa.Assessment.Orchestration;

/// <summary>Macro phases of an assessment run.</summary>
public enum AssessmentPhase
{
    /// <summary>
    /// Phases appear in run order, with Info and Update kept last as non-phase message kinds.
    /// </summary>
    Routing,
    Parse,
    Prompt,
    Llm,
    Tool,
    Finalize,
    Done,
    Info,
    Update,
}

/// <summary>Severity of a progress message.</summary>
public enum ProgressLevel { Info, Success, Warning, Error }
