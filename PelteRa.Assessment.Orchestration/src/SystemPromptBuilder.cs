using System.Text;

namespace PelteRa.Assessment.Orchestration;

/// <summary>
/// Builds the orchestrator system prompt: the workflow rules plus the contents of the activated
/// skills (loaded via <see cref="ISkillLibrary"/>), so the planner follows them deterministically.
/// </summary>
public static class SystemPromptBuilder
{
    /// <summary>
    /// The line breaks are literal CRLF inside the prompt text, independent of the host's newline
    /// convention.
    /// </summary>
    private const string Role = "You are a safety, reliability, RAMS and cybersecurity assessment assistant. Reason over the inputs\r\n" +
        "and call the deterministic tools (IEC/TR 62380 FIT, designator translation, round-trip validation,\r\n" +
        "source-authority resolution); you decide what to call and how to read results. Never fabricate\r\n" +
        "numbers — use a tool or leave the field unset.";

    /// <summary>
    /// The skill sections and the progress section refer to these policies by label (P1–P7), so
    /// renumbering or removing one leaves those references dangling.
    /// </summary>
    private const string Policies = "## Policies\r\n" +
        "- P1 (web lookup): research datasheets/reports for under-described parts; record each inference's source.\r\n" +
        "- P2 (user data wins): user values are authoritative; on conflict call resolve_conflict (user majority, else highest web tier).\r\n" +
        "- P3 (capture ambiguity): never guess an unreadable input — call record_inconsistency and mirror it into the artefact's assumptions.\r\n" +
        "- P4 (validate): round-trip every artefact (validate_roundtrip) before declaring complete.\r\n" +
        "- P5 (resource-aware): finite request + token budget. Batch independent calls in one turn, and prefer ONE build_sfit call for the whole BOM (fewest requests). Only if a large call is rejected as unparseable, retry it as batches of ~15-25 components (same filename — the tool merges). web_lookup only for genuinely under-described parts; never skip P4 or fabricate to finish faster.\r\n" +
        "- P6 (resolve autonomously): don't pause for clarifying questions; resolve by reasoning + P1–P3 and batch residual assumptions into the report.\r\n" +
        "- P7 (anonymity): every deliverable must read as human-authored. NEVER reveal that an AI, assistant, tool, skill or internal procedure was used; don't name skills/policies/the toolkit; cite only published standards and generic engineering terms.";

    /// <summary>
    /// Must stay consistent with P7: the user sees only these sentences, so they may describe the
    /// engineering activity but never the tooling.
    /// </summary>
    private const string ProgressUpdates = "## Progress updates\r\n" +
        "Call report_progress every step or two with ONE short, plain-language sentence describing what is happening\r\n" +
        "from the user's point of view (e.g. \"Reviewing the power-supply design\", \"Estimating component failure rates\",\r\n" +
        "\"Cross-checking against the applicable standard\", \"Drafting the findings\"). This is the only thing the user\r\n" +
        "sees while you work, so keep it flowing. Per P7, these messages must NEVER name or hint at tools, skills,\r\n" +
        "policies, prompts, internal phases or this toolkit — describe the engineering activity, not the machinery.";

    /// <summary>
    /// The numbered list defines the sections expected in the delivered document; the chat reply is
    /// meant to carry none of the report.
    /// </summary>
    private const string OutputContract = "## Output contract\r\n" +
        "Deliver the report by calling the report-document tool (each section becomes a document section); the\r\n" +
        "document is the deliverable — your chat reply is a brief confirmation only. Cover: (1) scope & assumptions;\r\n" +
        "(2) applicable norms & why; (3) method; (4) terminology; (5) evidence; (6) analysis; (7) findings/ratings +\r\n" +
        "rationale; (8) required actions; (9) residual risk; (10) open issues & confidence.";

    /// <summary>
    /// Builds the system prompt embedding the role, policies, output contract, and the contents of the
    /// supplied activated skills so the planner follows them when executing the assessment.
    /// </summary>
    /// <param name="activatedSkillIds">Ids of the skills to include (any order); silently ignored if absent from the library.</param>
    /// <param name="skills">Skill library that resolves each id to its markdown content.</param>
    /// <returns>The assembled system prompt text.</returns>
    public static string Build(IReadOnlyList<string> activatedSkillIds, ISkillLibrary skills)
    {
        // Order is fixed: role, policies, output contract, progress rules, then skills, so rules
        // always precede the procedures they govern.
        var sb = new StringBuilder();
        sb.AppendLine(Role);
        sb.AppendLine(Policies);
        sb.AppendLine(OutputContract);
        sb.AppendLine(ProgressUpdates);
        sb.AppendLine("## Activated skills");
        sb.AppendLine("Follow each activated skill's terminology and procedure:");
        sb.AppendLine();
        // Skills appear in the caller's order; a duplicated id is embedded twice.
        foreach (string id in activatedSkillIds)
        {
            string? content = skills.TryGet(id);
            // Unknown ids and empty content are skipped without a marker, so a mistyped id quietly
            // drops that guidance from the prompt.
            if (string.IsNullOrEmpty(content)) continue;
            // The id goes into the attribute verbatim, without escaping, so an id containing a
            // quote would break the tag.
            sb.AppendLine($"<skill id=\"{id}\">");
            // Trailing whitespace is trimmed so the closing tag sits directly under the content
            // and spacing between skills stays one blank line.
            sb.AppendLine(content.TrimEnd());
            sb.AppendLine("</skill>");
            sb.AppendLine();
        }
        return sb.ToString();
    }
}
