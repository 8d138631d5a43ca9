/*
 * Runs one assessment from start to finish. The intake is routed to a set of skill modules, a
 * system prompt is built from those modules, and a tool-calling session is run against the
 * provider; the result is wrapped in an AssessmentRun. The first RunAsync sends the user prompt in
 * one message. The second joins the data segments into one prompt. For non-Anthropic providers
 * whose data overflows a per-chunk character budget, it instead sends numbered part messages and
 * then a finalize message. The helpers are static and share no state, so the instance holds only
 * the provider, skills and tools fixed at construction.
 */
using PelteRa.Assessment.Orchestration.Providers;
using PelteRa.Assessment.Orchestration.Tools;

namespace PelteRa.Assessment.Orchestration;

/// <summary>
/// Runs a whole assessment: route the skills, build the prompt, then hand the model its tools and step back.
/// </summary>
public sealed class AssessmentOrchestrator
{
    private readonly ILLMProvider m_provider;
    private readonly ISkillLibrary m_skills;
    private readonly ToolRegistry m_tools;

    /// <summary>
    /// Every chunk message names this file, so each part is told to append to the same output.
    /// </summary>
    public const string SfitFileName = "assessment.sfit";

    /// <summary>
    /// Passing null for skills or tools picks the defaults below. Any other value is used as given.
    /// </summary>
    public AssessmentOrchestrator(ILLMProvider provider, ISkillLibrary? skills = null,
        ToolRegistry? tools = null)
    {
        m_provider = provider;
        // Non-Anthropic providers get the condensed skills; the provider name is compared
        // case-insensitively, as it is again for chunking.
        m_skills = skills ?? new EmbeddedSkillLibrary(
            concise: !provider.Name.Equals("anthropic", StringComparison.OrdinalIgnoreCase));
        m_tools = tools ?? ToolCatalog.Default();
    }

    /// <param name="workingDirectory">
    /// Where the model's read_file/write_file paths resolve.
    /// </param>
    public async Task<AssessmentRun> RunAsync(AssessmentIntake intake, string userPrompt,
        string workingDirectory, int maxIterations = 50,
        IProgress<ProgressEvent>? progress = null, CancellationToken cancellationToken = default)
    {
        progress?.Report(ProgressEvent.Info(AssessmentPhase.Routing, "Routing assessment…"));

        IReadOnlyList<string> activated = AssessmentRouter.Route(intake);
        string systemPrompt = SystemPromptBuilder.Build(activated, m_skills);

        // The final argument attaches both prompts in full, so the exact text sent to the model
        // can be inspected.
        progress?.Report(ProgressEvent.Of(
            AssessmentPhase.Prompt,
            ProgressLevel.Info,
            $"Analysis prepared ({activated.Count} module(s)).",
            null,
            null,
            $"=== SYSTEM PROMPT ===\n{systemPrompt}\n\n=== USER PROMPT ===\n{userPrompt}"));

        // A fresh session is built on every call. Tool file paths resolve against
        // workingDirectory, and the session's transcript becomes part of the result.
        var session = new ToolCallingSession(m_provider, m_tools,
            new ToolContext(workingDirectory), systemPrompt);

        var answer = await session.RunAsync(userPrompt, maxIterations, progress, cancellationToken)
            .ConfigureAwait(false);

        return new AssessmentRun(activated, systemPrompt, answer, session.Transcript, workingDirectory);
    }

    // Multi-pass ingestion (long catalogues): the same agentic session, but the data goes in as bounded
    // chunks so a long parts list still produces a complete, non-truncated .sfit.
    public async Task<AssessmentRun> RunAsync(AssessmentIntake intake, string instruction,
        IReadOnlyList<string> dataSegments, IReadOnlyList<string> designators,
        int chunkTokenBudget, string workingDirectory,
        int maxIterations = 50,
        IProgress<ProgressEvent>? progress = null, CancellationToken cancellationToken = default,
        IReadOnlyList<ChatAttachment>? attachments = null)
    {
        progress?.Report(ProgressEvent.Info(AssessmentPhase.Routing, "Routing assessment…"));

        IReadOnlyList<string> activated = AssessmentRouter.Route(intake);
        string systemPrompt = SystemPromptBuilder.Build(activated, m_skills);
        // The deliverables block is appended only when data segments exist. With none, the prompt
        // is just the instruction.
        string fullUserPrompt = JoinPrompt(instruction, dataSegments)
                                + (dataSegments.Count > 0 ? BuildDeliverables(intake, instruction) : string.Empty);

        // Anthropic providers and empty data skip chunking. The chunk list stays empty, which
        // leaves chunked false.
        bool anthropic = m_provider.Name.Equals("anthropic", StringComparison.OrdinalIgnoreCase);
        // Overhead counts the system prompt plus the build_sfit tool definition, because both ride
        // along with every part message.
        int overhead = systemPrompt.Length + IngestionToolChars();
        List<string> chunks = anthropic || dataSegments.Count == 0
            ? new List<string>()
            : BuildDataChunks(dataSegments, DataCharBudget(chunkTokenBudget, overhead));
        // A single chunk means everything fits. That case takes the one-shot path with
        // fullUserPrompt, which also carries the deliverables block.
        bool chunked = chunks.Count > 1;

        progress?.Report(ProgressEvent.Of(
            AssessmentPhase.Prompt,
            ProgressLevel.Info,
            chunked
                ? $"Analysis prepared ({activated.Count} module(s)); ingesting input in {chunks.Count} parts."
                : $"Analysis prepared ({activated.Count} module(s)).",
            null,
            null,
            $"=== SYSTEM PROMPT ===\n{systemPrompt}\n\n=== USER PROMPT ===\n{fullUserPrompt}"));

        var session = new ToolCallingSession(m_provider, m_tools,
            new ToolContext(workingDirectory), systemPrompt);

        string answer;
        if (chunked)
        {
            // Each part message carries its own copy of the instruction. The finalize message asks
            // only for the deliverables the intake or instruction calls for.
            List<string> messages = WrapChunkMessages(instruction, chunks);
            string finalize = BuildFinalizeMessage(instruction, intake, designators, chunks.Count);
            answer = await session.RunChunkedAsync(messages, finalize, 12, maxIterations,
                    progress, cancellationToken, attachments)
                .ConfigureAwait(false);
        }
        else
        {
            answer = await session.RunAsync(fullUserPrompt, maxIterations, progress,
                    cancellationToken, attachments)
                .ConfigureAwait(false);
        }

        return new AssessmentRun(activated, systemPrompt, answer, session.Transcript, workingDirectory);
    }

    /// <summary>
    /// For example, instruction "Assess" with segments ["A", "B"] gives "Assess\n\n## Attached
    /// project files\nA\nB".
    /// </summary>
    private static string JoinPrompt(string instruction, IReadOnlyList<string> segments) =>
        segments.Count == 0
            ? instruction
            : instruction + "\n\n## Attached project files\n" + string.Join("\n", segments);

    /// <summary>
    /// Sums the name, description and schema lengths of the build_sfit spec, counting a null
    /// description or schema as zero.
    /// </summary>
    private int IngestionToolChars()
    {
        int chars = 0;
        foreach (ToolSpec spec in m_tools.Specs(new[] { "build_sfit" }))
        {
            chars += spec.Name.Length + (spec.Description?.Length ?? 0) + (spec.ParametersSchema?.Length ?? 0);
        }
        return chars;
    }

    private static int DataCharBudget(int chunkTokenBudget, int overheadChars)
    {
        // Treats four characters as one token. Overhead is converted to tokens, an 800-token
        // reserve is taken off, and a floor of 1500 tokens applies. Budget 8000 with 12000
        // overhead chars gives 8000 - 3000 - 800 = 4200 tokens, or 16800 chars. Budget 3000 with
        // the same overhead would go negative, so it floors to 1500 tokens, or 6000 chars.
        int dataTokens = Math.Max(1500, chunkTokenBudget - overheadChars / 4 - 800);
        return dataTokens * 4;
    }

    /// <summary>
    /// Newline-joined data chunks each within <paramref name="charBudget"/>. A single segment that alone
    /// exceeds the budget is split on its rows.
    /// </summary>
    private static List<string> BuildDataChunks(IReadOnlyList<string> segments, int charBudget)
    {
        var chunks = new List<string>();
        var cur = new System.Text.StringBuilder();
        // Flush does nothing on an empty builder. It trims the trailing newline before storing a
        // chunk.
        void Flush() { if (cur.Length > 0) { chunks.Add(cur.ToString().TrimEnd()); cur.Clear(); } }

        foreach (string seg in segments)
        {
            // Pending text is flushed before the split pieces are added, so chunks keep the
            // segments' order.
            if (seg.Length > charBudget)
            {
                Flush();
                chunks.AddRange(SplitSegmentByRows(seg, charBudget));
            }
            else
            {
                // The size check runs only when the builder already holds text, so a segment
                // within budget is always placed, either here or in a new chunk.
                if (cur.Length > 0 && cur.Length + seg.Length > charBudget) Flush();
                cur.Append(seg).Append('\n');
            }
        }
        Flush();
        // With no segments at all, one empty chunk is returned, so callers never receive an empty
        // list.
        if (chunks.Count == 0) chunks.Add(string.Empty);
        return chunks;
    }

    /// <summary>
    /// Split ONE oversized segment (e.g. a huge markdown table) on row boundaries, repeating the header.
    /// </summary>
    private static IEnumerable<string> SplitSegmentByRows(string segment, int charBudget)
    {
        // CRLF is normalised first so rows split the same way on any line-ending style.
        string[] lines = segment.Replace("\r\n", "\n").Split('\n');
        int sep = 0;
        // Searches from the second line for a table separator row: a line starting with '|' that
        // holds only pipes, dashes, colons and whitespace, such as "|---|:--:|". If none is found,
        // sep stays 0 and only the first line serves as the header.
        for (int i = 1; i < lines.Length; i++)
        {
            string t = lines[i].TrimStart();
            if (t.StartsWith("|", StringComparison.Ordinal) && t.Replace("|", "").Replace("-", "").Replace(":", "").Trim().Length == 0)
            {
                sep = i; break;
            }
        }
        string header = string.Join("\n", lines, 0, sep + 1);
        // Row space is the budget minus the header and a 32-char margin, floored at 200. For
        // example, a 6000 budget with a 300-char header leaves 5668.
        int budget = Math.Max(charBudget - header.Length - 32, 200);

        var sub = new System.Text.StringBuilder();
        int lineIndex = sep + 1;
        while (lineIndex < lines.Length)
        {
            string row = lines[lineIndex];
            // A row is always added to an empty part, so a single row longer than the budget still
            // produces a part that exceeds it.
            if (sub.Length > 0 && sub.Length + row.Length > budget)
            {
                yield return header + "\n" + sub.ToString().TrimEnd();
                sub.Clear();
            }
            sub.Append(row).Append('\n');
            lineIndex++;
        }
        // Emits the last rows. A segment with nothing after its header yields no parts.
        if (sub.Length > 0) yield return header + "\n" + sub.ToString().TrimEnd();
    }

    private static List<string> WrapChunkMessages(string instruction, IReadOnlyList<string> chunks)
    {
        int n = chunks.Count;
        var msgs = new List<string>(n);
        for (int i = 0; i < n; i++)
        {
            // Each part repeats the instruction and tells the model to append to the shared file
            // and hold off on totals, FMEA, FTA and the report.
            msgs.Add(
                $"[PARTIAL INPUT — part {i + 1} of {n}, CONTINUED]\n{instruction}\n\n" +
                $"Classify ONLY the components in this part and call build_sfit to APPEND them to '{SfitFileName}' " +
                "(use this same filename for every part). Do NOT compute totals or build the FMEA/FTA/report " +
                "yet — more parts are coming.\n\n" + chunks[i]);
        }
        return msgs;
    }

    private static string BuildFinalizeMessage(string instruction, AssessmentIntake intake,
        IReadOnlyList<string> designators, int parts)
    {
        // Uses the same tests as BuildDeliverables, so the upfront and finalizing instructions
        // request the same files.
        bool wantsFmea = WantsFmea(intake, instruction);
        bool wantsFta = WantsFta(intake, instruction);
        var sb = new System.Text.StringBuilder();
        sb.Append($"[INPUT COMPLETE — all {parts} parts received]\n{instruction}\n\n");
        sb.Append("Every component is now classified in 'assessment.sfit'. Compute the total FIT (total_fit)");
        if (wantsFmea) sb.Append(", build the FMEA (build_fmea, one entry per component)");
        if (wantsFta) sb.Append(", build the fault tree (build_fta)");
        sb.Append(", then write the report. Do not re-classify — the .sfit already holds every part.");
        if (wantsFmea || wantsFta)
        {
            sb.Append("\n\nDo NOT finish until the .sfit");
            if (wantsFmea) sb.Append(", .sfmea");
            if (wantsFta) sb.Append(", .fta");
            sb.Append(" file(s) have all been saved by their tool calls.");
        }
        // The designator list is added only when non-empty and gives the model the full component
        // scope to check against.
        if (designators.Count > 0)
            sb.Append("\n\nComponents in scope: ").Append(string.Join(", ", designators)).Append('.');
        return sb.ToString();
    }

    /// <summary>
    /// Spells out each deliverable as a required tool call so the model saves every file before it finishes.
    /// </summary>
    private static string BuildDeliverables(AssessmentIntake intake, string instruction)
    {
        // Each optional step is added only when requested, so the closing list of files matches
        // the steps asked for.
        bool wantsFmea = WantsFmea(intake, instruction);
        bool wantsFta = WantsFta(intake, instruction);

        var sb = new System.Text.StringBuilder();
        sb.Append("\n\n## Required deliverables\n");
        sb.Append("Produce each of the following as an ACTUAL TOOL CALL (not a prose description), in order: ");
        sb.Append("classify every component and call build_sfit; then total_fit");
        if (wantsFmea)
            sb.Append("; then build_fmea (ONE entry per component — C# expands the IEC 62380 failure modes for you)");
        if (wantsFta)
            sb.Append("; then build_fta (a top event with gates)");
        sb.Append("; then write the report. ");
        sb.Append("Do NOT finish until the .sfit");
        if (wantsFmea) sb.Append(", .sfmea");
        if (wantsFta) sb.Append(", .fta");
        sb.Append(" file(s) have all been saved.");
        return sb.ToString();
    }

    /// <summary>
    /// A HARA or integrated intake also counts as wanting an FMEA. Text matching is a
    /// case-insensitive substring test, so a term also counts inside a longer word.
    /// </summary>
    private static bool WantsFmea(AssessmentIntake intake, string instruction) =>
        intake.Fmea || intake.Hara || intake.Integrated
        || Mentions(instruction, "fmea") || Mentions(instruction, "failure mode") || Mentions(instruction, "fmeca");

    private static bool WantsFta(AssessmentIntake intake, string instruction) =>
        intake.Fta || Mentions(instruction, "fta") || Mentions(instruction, "fault tree");

    /// <summary>
    /// Null or empty text never matches any term.
    /// </summary>
    private static bool Mentions(string text, string term) =>
        !string.IsNullOrEmpty(text) && text.Contains(term, StringComparison.OrdinalIgnoreCase);
}
