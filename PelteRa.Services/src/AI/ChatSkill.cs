/*
 * Describes user-configurable chat skills and stores them as JSON in the roaming application-data
 * folder. A ChatSkill pairs a trigger text in When with prompt text in Instructions.
 * ChatSkillSettings.Load reads the file and appends the shipped "jira" skill when it is neither
 * present nor listed in Deleted. It falls back to the six Defaults() when the file is missing,
 * cannot be parsed or has no skills list. Save writes the whole object back and ignores errors. A
 * caller removing a shipped skill should add its id to Deleted before Save, or the jira merge
 * brings it back on the next Load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelteRa.Services.AI
{
    /// <summary>
    /// A user-configurable chat skill: behaviour bound to an intent.
    /// </summary>
    public sealed class ChatSkill
    {
        /// <summary>
        /// Each new instance gets a fresh 32-hex-digit GUID in "N" format, with no hyphens.
        /// Deserialization replaces it whenever the JSON carries "id". Shipped defaults set fixed
        /// ids instead, such as "jira", which Load compares against by ordinal string equality.
        /// </summary>
        [JsonPropertyName("id")]
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        /// <summary>
        /// Display name only; nothing here checks it for uniqueness or uses it for matching.
        /// </summary>
        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        /// <summary>Intent trigger: "when the user asks to …". The model decides invocation from this.</summary>
        [JsonPropertyName("when")]
        public string When { get; set; } = string.Empty;

        /// <summary>Behaviour/output constraints injected into the system prompt when invoked.</summary>
        [JsonPropertyName("instructions")]
        public string Instructions { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to true, so a stored skill whose JSON omits "enabled" loads as enabled.
        /// </summary>
        [JsonPropertyName("enabled")]
        public bool Enabled { get; set; } = true;
    }

    /// <summary>
    /// The persisted skill set: the skills in use plus the ids of shipped defaults the user
    /// removed. Instances come from Load, or from new with an empty list.
    /// </summary>
    public sealed class ChatSkillSettings
    {
        /// <summary>
        /// Resolved once per process to &lt;roaming AppData&gt;\PelteRa\ChatSkills.json, and shared
        /// by Load and Save.
        /// </summary>
        private static readonly string SettingsFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelteRa", "ChatSkills.json");

        /// <summary>
        /// Returns the stored settings with the shipped jira skill merged in when it is allowed, or
        /// a fresh settings object holding all six defaults. It never throws, because every read or
        /// parse exception is swallowed.
        /// </summary>
        public static ChatSkillSettings Load()
        {
            try
            {
                // A missing file is the first-run case and drops straight to the defaults below.
                if (File.Exists(SettingsFilePath))
                {
                    var json = File.ReadAllText(SettingsFilePath);
                    // Malformed JSON throws JsonException, which the catch turns into defaults.
                    // The literal JSON null yields null, which the next check also sends to
                    // defaults.
                    var settings = JsonSerializer.Deserialize<ChatSkillSettings>(json);
                    // A file whose "skills" is null is treated like no file, so its Deleted list
                    // is also replaced by an empty one in the fallback.
                    if (settings?.Skills != null)
                    {
                        // The shipped Jira skill merges in unless removed (a user may have
                        // deliberately deleted it, which must stick).
                        foreach (var built in Defaults())
                        {
                            // Only the shipped skill with id "jira" is ever merged back; the other
                            // five are not restored once absent. Example: stored skills
                            // [requirements], deleted [] gives [requirements, jira]. With deleted
                            // ["jira"] the result stays [requirements]. A stored skill whose id is
                            // already "jira" is kept as the user left it.
                            if (built.Id == "jira"
                                && !settings.Skills.Exists(k => k.Id == built.Id)
                                && !settings.Deleted.Contains(built.Id))
                            {
                                // Appended at the end of the list, so stored order comes first.
                                // Defaults() builds new instances on every call, so the added
                                // object is not shared with any other list.
                                settings.Skills.Add(built);
                            }
                        }
                        // The merged skill lives only in memory until the caller invokes Save.
                        return settings;
                    }
                }
            }
            catch
            {
                // Fall back to defaults on any read/parse issue.
            }

            // Fallback: the full set of six shipped skills, with Deleted empty.
            return new ChatSkillSettings { Skills = Defaults() };
        }

        /// <summary>
        /// Overwrites the whole file with the current Skills and Deleted. It creates the PelteRa
        /// folder first if needed, and swallows any exception.
        /// </summary>
        public void Save()
        {
            try
            {
                var directory = Path.GetDirectoryName(SettingsFilePath);
                // Path.GetDirectoryName returns null only for a root path, which this combined
                // path never is.
                if (directory != null && !Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                // Names in the file follow the JsonPropertyName attributes, so the file keeps
                // "skills", "deleted", "id" and the rest, and Load reads it back unchanged.
                File.WriteAllText(SettingsFilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch
            {
                // Silently ignore persistence failures; the in-memory list still applies for the session.
            }
        }

        /// <summary>
        /// Builds a new list of six skills on every call, so callers may edit the result freely.
        /// When is the text the model weighs to decide whether a skill applies. Instructions is the
        /// text injected into the system prompt once it does.
        /// </summary>
        public static List<ChatSkill> Defaults() => new()
        {
            new ChatSkill
            {
                // This literal must match the "jira" checked in Load; changing one without the
                // other stops the merge or re-adds a duplicate.
                Id = "jira",
                Name = "Jira",
                When = "the user mentions Jira, issues, tickets, an issue key such as PTO-142, assignees, "
                       + "sprints, or asks what is tracked, open, assigned or linked to a requirement",
                Instructions = "Work through the deterministic jira_* tools; never invent keys, statuses, assignees or counts.\n"
                               + "- To find issues use jira_search (JQL; scoped to the bound project unless the user names another) and jira_get_issue for one issue's details; jira_linked_rows tells which document rows are linked to which issues.\n"
                               + "- Requirements ↔ tickets: a row is linked to at most one issue (hidden Jira.Key column); the Jira Status and Jira Assignee columns are refreshed from the site, not edited by hand.\n"
                               + "- Changes (link/unlink a row, create an issue from a row, assign, import a query into a document, refresh) are PROPOSALS: the jira_* write tools stage an approval card and nothing happens until the user approves it. Say so plainly; if the access is read-only, explain how to do it by hand (row hover icons, Tools menu).\n"
                               + "- Keep answers tabular for lists (key, summary, status, assignee) and quote keys exactly."
            },
            new ChatSkill
            {
                Id = "requirements",
                Name = "Requirements",
                When = "the user asks to extract, capture, draft or restructure requirements from a document, notes or a description",
                Instructions = "Produce the requirements as a well-formed StructuredDocument (.strdoc) using "
                               + "**RichText** formatting for the requirement text (so it round-trips into the editor), not plain text.\n"
                               + "- Organise the requirements under **titled sections** (use \"Title\" items as section headers, then the requirement items beneath each).\n"
                               + "- Give every requirement a **consistent, concise ID** that follows the nomenclature of the requirement set: a prefix that reflects the nature of the set, a hyphen, and a **three-digit, zero-padded numeric** counter (e.g. SYS-001, SYS-002).\n"
                               + "- Use the prefix matching the requirement set:\n"
                               + "  - **SYS** — system requirements\n"
                               + "  - **HW** — hardware requirements\n"
                               + "  - **SW** — software requirements\n"
                               + "  - **STK** — stakeholder requirements\n"
                               + "  - **CST** — customer requirements\n"
                               + "- Keep IDs unique and sequential within each set; do not reuse or skip numbers.\n"
                               + "- Phrase each requirement atomically and verifiably (prefer \"shall\"); split compound statements.\n"
                               + "- **Exploit the columnar structure.** When the source carries structured fields beyond the requirement text — priority, owner, verification method, safety level (ASIL/SIL/AgPL), status, dates, numeric limits — declare them as extra typed columns (PlainText, Integer, Real, Boolean, Selection with choices derived from the data, Computed) and fill each item's cells with properly typed values. The requirement prose holds only the requirement itself, never data that belongs in a column.\n"
                               + "When a project is open, deliver this through the propose_structured_documents tool (or create_strdoc when that is the tool available) so the user can confirm before anything is written."
            },
            new ChatSkill
            {
                Id = "csv-import",
                Name = "Tabular data import (CSV → StrDoc)",
                When = "the user attaches, references or pastes tabular data (CSV, TSV, delimited or columnar plain text, a table, or a workbook/document containing embedded tables) and asks to convert or import it into a StructuredDocument, .strdoc, or \"the app's format\"",
                Instructions = "Convert the table into a native StructuredDocument with the DETERMINISTIC create_strdoc_table tool — one call creates the typed schema and all rows; never use create_strdoc (wrong schema) or raw XML for this. Unless the user specifies a different mapping, apply these defaults:\n"
                               + "- **Columns become typed attributes.** Use the header row as the column names; if there is no header, infer concise, meaningful names from the contents (generic names like \"Column 1\" only as a last resort).\n"
                               + "- **Guess each column's type from its data**: Integer/Real for numeric columns, Boolean for yes/no-style columns, Selection for a small recurring set of values (omit 'choices' — they are derived from the data), RichText for the main prose/description column (cells are markdown), PlainText for identifiers, dates and other short text. Columns that are pure arithmetic of other columns can become Computed with an 'expression' (e.g. \"[Limit] - [Measured]\") — then pass empty strings as their cells.\n"
                               + "- **Do not flatten embedded sub-tables.** When an attached workbook or document mixes narrative with clean sub-tables (an action register, an attendee list, a parameter or risk table), import each sub-table as its own document through create_strdoc_table — consolidating rows that repeat across attachments into their latest state — and let only the narrative parts go through the regular document proposal. Losing a table because it was summarised into prose is a defect.\n"
                               + "- **Resolve data conflicts from context before calling the tool, never silently.** When a cell contradicts the guessed type (text in a numeric column, an inconsistent choice spelling, duplicated identifiers), prefer the interpretation the surrounding data supports; if a value genuinely cannot fit, widen the column type (falling back to PlainText) rather than dropping or altering data. The tool result lists any cells it could not convert — fold those into your report.\n"
                               + "- **Always produce a conversion report** as a separate companion document (\"<Name>_Import_Report\", via create_strdoc — or propose_structured_documents when create_strdoc is not among your tools) recording the column-to-type mapping, the row count, every conflict and how it was resolved, and anything that could not be imported. Point the user to the report in your reply and summarise the notable decisions."
            },
            new ChatSkill
            {
                Id = "fmea",
                Name = "FMEA / failure analysis",
                When = "the user asks for an FMEA, failure modes, effects analysis, or to analyse how a component or function can fail",
                Instructions = "Structure the analysis as failure modes per component/function. For each item give: "
                               + "component/function, failure mode, local effect, system effect, potential cause, and (if known) a detection or mitigation. "
                               + "Keep component names consistent with the system architecture provided. Prefer the build_fmea assessment flow when the user wants a persisted artefact. When delivering the analysis as a StructuredDocument instead, give it real typed columns (Component and Failure mode as PlainText, effects as RichText, Severity/Occurrence/Detection as Integer, RPN as Computed \"[Severity] * [Occurrence] * [Detection]\") rather than packing the fields into one text."
            },
            new ChatSkill
            {
                Id = "definitions",
                Name = "Definitions / glossary",
                When = "the user asks to define terms, build a glossary, or capture abbreviations and acronyms",
                Instructions = "Capture each term once, alphabetically, as a short, source-grounded definition. Use \"Definition\" items in a StructuredDocument when a project is open. Expand acronyms on first use and keep wording neutral and unambiguous. Put the term itself in a dedicated \"Term\" PlainText column (and, when useful, the source or standard in its own column) so the glossary is sortable — the definition prose then starts directly with the explanation."
            },
            new ChatSkill
            {
                Id = "summarize-review",
                Name = "Summarize / review",
                When = "the user asks to summarise, review or critique a document, requirements set or analysis",
                Instructions = "Lead with a 2-3 sentence summary, then a short bulleted list of findings grouped by theme "
                               + "(gaps, ambiguities, inconsistencies, risks). Reference the specific item or section for each finding so it is actionable. "
                               + "Do not invent content that is not in the source."
            }
        };

        /// <summary>
        /// Order is the stored order, plus any merged jira skill at the end. Load's null check
        /// covers a file that writes this as null.
        /// </summary>
        [JsonPropertyName("skills")]
        public List<ChatSkill> Skills { get; set; } = new();

        /// <summary>Ids of shipped defaults the user deleted, so the merge-in leaves them out.</summary>
        [JsonPropertyName("deleted")]
        public List<string> Deleted { get; set; } = new();
    }
}
