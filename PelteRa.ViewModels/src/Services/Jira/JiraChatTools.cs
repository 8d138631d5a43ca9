/*
 * Gives an assistant typed Jira tools whose set depends on the access level: read tools query the
 * site or the project's linked document rows and return JSON text, while propose tools check their
 * arguments and stage a PendingFileChange card instead of writing anything. Each card's ApplyFn
 * runs later and synchronously: network calls go through Net on a worker thread, and local row
 * edits and saves go through UiRun or Ui on the WPF dispatcher. Every call opens and disposes its
 * own JiraClient from the shared factory. ExecuteForChatAsync finds a tool by name, runs it with a
 * temp-folder ToolContext and turns its JSON into readable markdown. Helpers keep assistant JQL
 * inside the bound project and find documents and rows from loose references.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using PelteRa.Assessment.Orchestration;
using PelteRa.Assessment.Orchestration.Providers;
using PelteRa.Assessment.Orchestration.Tools;
using Utilities.DotNet.Collections;
using Utilities.DotNet.Services;
using System.Threading;
using PelteRa.Interop.Jira;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Components.StructuredDocuments.Items;
using PelteRa.Models.Projects;
using PelteRa.Services.Jira;
using PelteRa.ViewModels.Services.Documents;

namespace PelteRa.ViewModels.Services.Jira;

/// <summary>
/// The Jira access of every assistant — the commands palette's "AI enrichment" and
/// the chat windows alike: a closed, typed API of read tools (always available) and of
/// propose tools (only with <see cref="JiraAssistantAccess.ReadAndPropose"/>), registered
/// in the catalogue's existing tool loop when the project is bound to a Jira site.
///
/// The propose tools never touch Jira or the open document: each one builds a
/// <see cref="PendingFileChange"/> — the same staging list the assistants use for content
/// changes — and the host's "approved → executed" step runs it afterwards on the UI
/// thread. That is the same boundary as assistant-driven writes (no silent mutations).
///
/// The descriptions and the prompt guidance are prompt-shaped text for the model, so
/// they are English regardless of the UI language.
/// </summary>
public sealed partial class JiraChatTools
{
	/// <summary>
	/// Every tool name starts with "jira_", which IsJiraTool relies on; the names are also the keys
	/// TryGet matches exactly.
	/// </summary>
	public const string SEARCH = "jira_search";
	public const string GET_ISSUE = "jira_get_issue";
	public const string LINKED_ROWS = "jira_linked_rows";
	public const string LINK_ROW = "jira_link_row";
	public const string UNLINK_ROW = "jira_unlink_row";
	public const string CREATE_ISSUE = "jira_create_issue";
	public const string ASSIGN = "jira_assign";
	public const string IMPORT = "jira_import";
	public const string REFRESH = "jira_refresh";

	/// <summary>Cap on search results shown to the assistant (the wire cap is 50).</summary>
	private const int MAX_SEARCH = 25;

	/// <summary>Cap on a Jira description shown to the assistant (plain text).</summary>
	private const int MAX_DESCRIPTION_CHARS = 2000;

	/// <summary>Cap on linked rows listed to the assistant (the wire cap is 1000).</summary>
	private const int MAX_LINKED_ROWS = 200;

	/// <summary>
	/// The project searched for structured documents, both for linked rows and for resolving the
	/// 'document' argument of propose tools.
	/// </summary>
	private readonly IProject m_project;
	/// <summary>
	/// Supplies the project key used for scoping, defaults and assignee lookups, plus the base URL
	/// and web link base shown in prompts and back-links.
	/// </summary>
	private readonly JiraProjectBinding m_binding;
	/// <summary>
	/// Called once per network operation; each caller disposes the client it gets, so no client
	/// outlives a single tool call or apply step.
	/// </summary>
	private readonly Func<JiraClient> m_clientFactory;
	/// <summary>
	/// Receives each staged card; propose tools return as soon as this call is made, and nothing
	/// runs until the host invokes the card's ApplyFn.
	/// </summary>
	private readonly Action<PendingFileChange> m_stage;
	/// <summary>
	/// Filled only by the constructor and left empty when access is Off, so every lookup then
	/// fails.
	/// </summary>
	private readonly List<IAssessmentTool> m_tools = new();
	/// <summary>
	/// One context rooted in a temp folder, shared by every execution through ExecuteForChatAsync.
	/// </summary>
	private readonly ToolContext m_context = new(Path.Combine(
		Path.GetTempPath(),
		"PelteRa",
		"jira-tools"));

	/// <summary>
	/// Registers tools in tiers: Off gets none, ReadAndPropose gets all nine, and any other access
	/// value gets only the three read tools.
	/// </summary>
	public JiraChatTools(
		IProject project,
		JiraProjectBinding binding,
		Func<JiraClient> clientFactory,
		JiraAssistantAccess access,
		Action<PendingFileChange> stage)
	{
		m_project = project;
		m_binding = binding;
		m_clientFactory = clientFactory;
		m_stage = stage;
		// Set before the early returns, so Access reports the level even when no tools were
		// registered.
		Access = access;

		// With no tools, ExecuteForChatAsync answers every name with its "not available" message.
		if (access == JiraAssistantAccess.Off)
		{
 			return;
		}

		// --- Reads: one bounded request, result text for the context. -----------
		m_tools.Add(new DelegateTool(
			SEARCH,
			$"Search Jira issues with JQL (read-only, at most {MAX_SEARCH} results). " +
			$"Queries that do not name a project are scoped to the bound project {binding.ProjectKey}. " +
			"Returns key, summary, status, assignee, type, priority, updated.",
			"{ \"type\": \"object\", \"properties\": { " +
				"\"jql\": { \"type\": \"string\", \"description\": \"JQL, e.g. statusCategory != Done ORDER BY updated DESC\" }, " +
				$"\"max\": {{ \"type\": \"integer\", \"description\": \"1-{MAX_SEARCH}, default 10\" }} " +
			"}, \"required\": [\"jql\"] }",
			SearchAsync));

		// Accepts the same loose key forms as ProposeLink and ProposeAssign, all parsed by
		// TryParseIssueKey against the bound project.
		m_tools.Add(new DelegateTool(
			GET_ISSUE,
			"Read one Jira issue (read-only): summary, status, assignee, type, priority, reporter, labels, dates and the description as plain text (truncated). " +
			"Accepts a key, a bare number of the bound project, or an issue URL.",
			"{ \"type\": \"object\", \"properties\": { \"key\": { \"type\": \"string\" } }, \"required\": [\"key\"] }",
			GetIssueAsync));

		// LinkedRows is synchronous and reads only local data, so it is wrapped in a completed
		// task and the cancellation token is ignored.
		m_tools.Add(new DelegateTool(
			LINKED_ROWS,
			"List the rows of the project's structured documents that are linked to Jira issues (local data, no network): " +
			"document, row label, issue key, last known status and assignee. " +
			"Optional 'document' filters by name or path.",
			"{ \"type\": \"object\", \"properties\": { \"document\": { \"type\": \"string\" } } }",
			(o, _) => Task.FromResult(LinkedRows(o))));

		// Everything below builds change cards only; ReadOnly stops here with the three read
		// tools.
		if (access != JiraAssistantAccess.ReadAndPropose)
		{
 			return;
		}

		// --- Propose: stage a change card; nothing is written until approval. ---
		m_tools.Add(new DelegateTool(
			LINK_ROW,
			"PROPOSE linking a document row to an existing Jira issue (the user approves a card; the row then pulls the issue's status and assignee). " +
			"'row' is the row's ID/ReqID, its first text cell, or its 1-based number.",
			"{ \"type\": \"object\", \"properties\": { " +
				"\"document\": { \"type\": \"string\", \"description\": \"Document name or project-relative path\" }, " +
				"\"row\": { \"type\": \"string\" }, " +
				"\"key\": { \"type\": \"string\", \"description\": \"Issue key, bare number or URL\" } " +
			"}, \"required\": [\"document\", \"row\", \"key\"] }",
			(o, _) => Task.FromResult(ProposeLink(o))));

		m_tools.Add(new DelegateTool(
			UNLINK_ROW,
			"PROPOSE removing a row's Jira link (the issue itself is untouched). The user approves a card.",
			"{ \"type\": \"object\", \"properties\": { " +
				"\"document\": { \"type\": \"string\" }, " +
				"\"row\": { \"type\": \"string\" } " +
			"}, \"required\": [\"document\", \"row\"] }",
			(o, _) => Task.FromResult(ProposeUnlink(o))));

		// The bound project key is written into the description when the tool is built, so the
		// model sees the concrete target project.
		m_tools.Add(new DelegateTool(
			CREATE_ISSUE,
			"PROPOSE creating a Jira issue in " + binding.ProjectKey + " from a document row: the row's ID and text become the summary and description, " +
			"the issue gets a back-link to the row, and the row is linked to the new issue. The user approves a card first. " +
			"Optional: summary, issueType (a type the project offers), assignee (display name or 'No one').",
			"{ \"type\": \"object\", \"properties\": { " +
				"\"document\": { \"type\": \"string\" }, " +
				"\"row\": { \"type\": \"string\" }, " +
				"\"summary\": { \"type\": \"string\" }, " +
				"\"issueType\": { \"type\": \"string\" }, " +
				"\"assignee\": { \"type\": \"string\" } " +
			"}, \"required\": [\"document\", \"row\"] }",
			(o, _) => Task.FromResult(ProposeCreate(o))));

		m_tools.Add(new DelegateTool(
			ASSIGN,
			"PROPOSE assigning a Jira issue to one of the project's assignable users (display name), or to 'No one' to remove the assignee. " +
			"The user approves a card; linked rows are refreshed afterwards.",
			"{ \"type\": \"object\", \"properties\": { " +
				"\"key\": { \"type\": \"string\" }, " +
				"\"assignee\": { \"type\": \"string\" } " +
			"}, \"required\": [\"key\", \"assignee\"] }",
			(o, _) => Task.FromResult(ProposeAssign(o))));

		// The default of 200 shown here matches ProposeImport's default; an explicit 'max' can go
		// up to 5000 there.
		m_tools.Add(new DelegateTool(
			IMPORT,
			"PROPOSE importing the issues a JQL returns into a structured document (one linked row per issue; importing again into the same document refreshes it). " +
			"The user approves a card. Defaults: all issues of the bound project, document 'Jira_<KEY>' in folder 'Jira', at most " + MAX_LINKED_ROWS + " issues.",
			"{ \"type\": \"object\", \"properties\": { " +
				"\"jql\": { \"type\": \"string\" }, " +
				"\"document_name\": { \"type\": \"string\" }, " +
				"\"folder\": { \"type\": \"string\" }, " +
				$"\"max\": {{ \"type\": \"integer\" }} " +
			"} }",
			(o, _) => Task.FromResult(ProposeImport(o))));

		// Takes no arguments, so the delegate ignores both the argument object and the token.
		m_tools.Add(new DelegateTool(
			REFRESH,
			"PROPOSE refreshing the Jira status and assignee of every linked row in the project from the site. " +
			"The user approves a card.",
			"{ \"type\": \"object\", \"properties\": { } }",
			(_, _) => Task.FromResult(ProposeRefresh())));
	}

	public JiraAssistantAccess Access { get; }

	/// <summary>The assembled tools, for a catalogue loop to register.</summary>
	public IReadOnlyList<IAssessmentTool> Tools => m_tools;

	/// <summary>The tools' typed contract, for a chat agent's model tool list.</summary>
	public IReadOnlyList<ToolSpec> Specs => m_tools.Select(t => t.ToSpec()).ToList();

	/// <summary>
	/// Checks only the prefix, so it returns true for a jira_ name even when the current access
	/// level did not register that tool; null returns false.
	/// </summary>
	public static bool IsJiraTool(string name)
	{
		return name != null && name.StartsWith("jira_", System.StringComparison.Ordinal);
	}

	/// <summary>Prompt text describing the attached Jira access, for a catalogue's extra guidance.</summary>
	public string GuidanceForPrompt(bool singleShot)
	{
		// The text begins with two newlines so it can be appended straight after other prompt
		// guidance.
		StringBuilder sb = new StringBuilder();
		sb.Append("\n\nJIRA: this project is bound to ").Append(m_binding.BaseUrl)
			.Append(" project ").Append(m_binding.ProjectKey).Append(". ")
			.Append("Assistant access: ")
			.Append(Access == JiraAssistantAccess.ReadOnly ? "READ-ONLY" : "READ & PROPOSE")
			.Append(". ");
		sb.Append("Use the jira_* tools for anything about Jira issues — never invent or guess issue keys, statuses or ");
		sb.Append("assignees; look them up with jira_search / jira_get_issue / jira_linked_rows. ");
		// Only ReadAndPropose gets the write guidance; every other level gets the read-only
		// explanation and a pointer to the settings.
		if (Access == JiraAssistantAccess.ReadAndPropose)
		{
			sb.Append("Writes (jira_link_row, jira_unlink_row, jira_create_issue, jira_assign, jira_import, jira_refresh) never ");
			sb.Append("execute directly: each call only stages an approval card the user must confirm, so call them when the ");
			sb.Append("user asks for the change and say that a card is waiting for their approval. ");
		}
		else
		{
			sb.Append("You cannot change anything in Jira or link rows: when asked to, explain that the assistant's Jira access ");
			sb.Append("is read-only (Tools → Jira settings → Assistant access) and describe how to do it by hand. ");
		}
		// For single-shot chats, tool results arrive only on the next turn, so the model is told
		// not to claim it has read them.
		if (singleShot)
		{
			sb.Append("In this chat a tool's result is not returned to you within the same reply: read results are appended ");
			sb.Append("below your reply for the user and will be part of the conversation on the next turn — so call the ");
			sb.Append("tool, keep your reply short, and do not claim to have read data you did not receive.");
		}

		return sb.ToString();
	}

	/// <summary>
	/// Linear search with exact, case-sensitive name comparison; the out value is null when it
	/// returns false.
	/// </summary>
	public bool TryGet(string name, out IAssessmentTool tool)
	{
		tool = m_tools.FirstOrDefault(t => t.Name == name);
		return tool != null;
	}

	/// <summary>
	/// Executes one tool and formats its result for a chat: readable text instead of raw
	/// JSON, with tool-level failures as plain notes. For the single-shot chat commands,
	/// whose results are appended below the reply (the structured loop hands the raw
	/// result to the model itself).
	/// </summary>
	public async Task<string> ExecuteForChatAsync(string name, string argumentsJson, CancellationToken cancellationToken)
	{
		// Unknown names and names not registered at the current access level get the same reply.
		if (!TryGet(name, out IAssessmentTool tool))
		{
 			return name + ": not available with the current Jira access.";
		}

		string result;
		// Expected failures come back from the tools as error JSON; this catch turns anything
		// thrown, such as an invalid 'max', into a plain failure note.
		try
		{
			result = await tool.ExecuteAsync(argumentsJson, m_context, cancellationToken);
		}
		catch (System.Exception ex)
		{
			return name + " failed: " + ex.Message;
		}

		return FormatForChat(name, result);
	}

	#region Read tools

	/// <summary>
	/// Scopes the query, clamps the limit and returns one compact JSON object per issue, without
	/// descriptions.
	/// </summary>
	private async Task<string> SearchAsync(JsonObject o, CancellationToken ct)
	{
		string jql = ScopeJql(Str(o, "jql"));
		// Default 10, clamped to 1..25: a max of 100 becomes 25 and 0 becomes 1. A 'max' that
		// cannot be read as an int throws here, before the try, so it reaches the caller's catch.
		int max = System.Math.Clamp(o["max"]?.GetValue<int>() ?? 10, 1, MAX_SEARCH);
		try
		{
			using JiraClient client = m_clientFactory();
			var issues = await client.SearchAsync(jql, max, false, ct);
			var arr = new JsonArray();
			foreach (JiraIssue issue in issues)
			{
				arr.Add(IssueJson(issue, withDescription: false));
			}

			// Returns the scoped query rather than the raw argument, so the model sees the project
			// term that was added.
			return new JsonObject
			{
				["query"] = jql,
				["max"] = max,
				["count"] = issues.Count,
				["issues"] = arr
			}.ToJsonString();
		}
		catch (System.Exception ex)
		{
			// Network, authentication and JQL errors all come back as one error message for the
			// model.
			return Error("Jira rejected the search: " + ex.Message);
		}
	}

	/// <summary>
	/// Reads a single issue with its extra fields and a clipped plain-text description.
	/// </summary>
	private async Task<string> GetIssueAsync(JsonObject o, CancellationToken ct)
	{
		// Null means the argument could not be read as a key, bare number or issue URL.
		string key = JiraSyncOperations.TryParseIssueKey(Str(o, "key"), m_binding.ProjectKey);
		if (key == null)
		{
 			return Error("Give an issue key (PTO-142), a bare number of the bound project, or an issue URL.");
		}

		try
		{
			using JiraClient client = m_clientFactory();
			// Looks the issue up by a "key = X" search capped at one result; an empty result is
			// reported as not found below.
			var issues = await client.SearchAsync("key = " + key, 1, true, ct);
			if (issues.Count == 0)
			{
 				return Error(key + " was not found (deleted, moved, or not visible to you).");
			}

			return IssueJson(issues[0], withDescription: true).ToJsonString();
		}
		catch (System.Exception ex)
		{
			return Error("Jira rejected the read: " + ex.Message);
		}
	}

	/// <summary>
	/// Lists linked rows from local cells with no network access, optionally filtered by document
	/// name or path.
	/// </summary>
	private string LinkedRows(JsonObject o)
	{
		string document = Str(o, "document");
		var rows = new JsonArray();
		int total = 0;
		foreach (var (doc, item, key) in CollectLinked(m_project))
		{
			// A missing or blank filter comes through Str as null and keeps every row.
			if (document != null && !DocumentMatches(doc, document))
			{
 				continue;
			}

			// The count includes rows beyond the list cap: 250 matching rows give count 250 and
			// 200 listed rows, which tells the model the list is partial.
			total++;
			if (rows.Count < MAX_LINKED_ROWS)
			{
				rows.Add(new JsonObject
				{
					["document"] = doc.File.ProjectRelativePath,
					["row"] = JiraSyncOperations.RowLabel(item),
					["key"] = key,
					["status"] = CellText(item, "Jira Status"),
					["assignee"] = CellText(item, "Jira Assignee")
				});
			}
		}

		return new JsonObject
		{
			["count"] = total,
			["rows"] = rows
		}.ToJsonString();
	}

	#endregion

	#region Propose tools (staged, approved → executed)

	/// <summary>
	/// Validates the row and key now, and stages a card whose apply step links the row, then pulls
	/// the issue's fields into it.
	/// </summary>
	private string ProposeLink(JsonObject o)
	{
		// ResolveRow returns null on success and a message otherwise, so any non-null value ends
		// the call.
		if (ResolveRow(o, out IStructuredDocument doc, out IStructuredDocumentItem item) is { } error)
		{
 			return Error(error);
		}

		string key = JiraSyncOperations.TryParseIssueKey(Str(o, "key"), m_binding.ProjectKey);
		if (key == null)
		{
 			return Error("Give an issue key (PTO-142), a bare number of the bound project, or an issue URL.");
		}

		string label = JiraSyncOperations.RowLabel(item);
		// A row that is already linked is not rejected; the preview shows the key it is linked to
		// now.
		string current = JiraSyncOperations.LinkedKey(item);
		Stage(
			doc,
			"Link row to Jira issue",
			before: current == null ? $"{label}: not linked" : $"{label}: linked to {current}",
			after: $"{label} → {key}",
			apply: () =>
			{
				// Local writes on the UI thread (ApplyFn contract); the pull afterwards is the network half.
				UiRun(() =>
				{
					// The link is written and saved before any network call, so it stays in place
					// even if the fetch that follows throws.
					JiraSyncOperations.LinkItem(doc, item, key);
					doc.Save();
				});
				// A null issue is still accepted: the row stays linked and the result text says
				// the key was not found on the site.
				JiraIssue issue = Net(async () =>
				{
					using JiraClient c = m_clientFactory();
					return await c.GetIssueAsync(key);
				});
				// Failures become an empty list here, so the assignee choices are still seeded and
				// the document is still saved.
				var assignable = TryAssignable();
				UiRun(() =>
				{
					if (issue != null)
					{
 						JiraSyncOperations.ApplyIssue(doc, item, issue);
					}

					JiraSyncOperations.SeedAssigneeChoices(doc, item.Type, assignable);
					doc.Save();
				});
				return issue == null
					? $"Linked {label} to {key} ({key} was not found on the site yet)."
					: $"Linked {label} to {key} ({issue.Status}, {issue.Assignee ?? "No one"}).";
			});

		// The model gets this confirmation at once; the outcome text from the apply lambda goes to
		// the host only after approval.
		return Ok($"Card staged: link '{label}' in {doc.File.Name} to {key} — waiting for the user's approval.");
	}

	/// <summary>
	/// Only a row that has a link can be unlinked; the Jira issue itself is never contacted.
	/// </summary>
	private string ProposeUnlink(JsonObject o)
	{
		if (ResolveRow(o, out IStructuredDocument doc, out IStructuredDocumentItem item) is { } error)
		{
 			return Error(error);
		}

		string current = JiraSyncOperations.LinkedKey(item);
		if (current == null)
		{
 			return Error("That row is not linked to any issue.");
		}

		string label = JiraSyncOperations.RowLabel(item);
		Stage(
			doc,
			"Unlink row from Jira issue",
			before: $"{label}: linked to {current}",
			after: $"{label}: not linked (the issue {current} itself is untouched)",
			apply: () =>
			{
				UiRun(() =>
				{
					// A purely local change made on the UI thread, with no network step.
					JiraSyncOperations.UnlinkItem(item);
					doc.Save();
				});
				return $"Unlinked {label} from {current}.";
			});

		return Ok($"Card staged: unlink '{label}' from {current} — waiting for the user's approval.");
	}

	/// <summary>
	/// Rejects rows that are already linked, so a row never ends up with a second issue created for
	/// it.
	/// </summary>
	private string ProposeCreate(JsonObject o)
	{
		if (ResolveRow(o, out IStructuredDocument doc, out IStructuredDocumentItem item) is { } error)
		{
 			return Error(error);
		}

		string existing = JiraSyncOperations.LinkedKey(item);
		if (existing != null)
		{
 			return Error("That row is already linked to " + existing + "; unlink it first if a new issue is really wanted.");
		}

		string label = JiraSyncOperations.RowLabel(item);
		// An explicit summary wins; otherwise it is built from the row. The type and assignee stay
		// as raw names until the apply step resolves them against the site.
		string summary = Str(o, "summary") ?? JiraSyncOperations.SummaryFor(item);
		string typeName = Str(o, "issueType");
		string assigneeName = Str(o, "assignee");
		// Summary and description are computed when the card is staged, and the apply step sends
		// these values.
		PelteRa.Models.Common.RichText.RichTextSection description = JiraSyncOperations.DescriptionFor(item);
		string descriptionText = AdfRichText.ToPlainText(description);

		// The preview clips the description to 400 characters (399 plus an ellipsis) and shows the
		// type and assignee defaults when none were given.
		string after = $"Summary: {summary}\nType: {typeName ?? "Task (or the project's first type)"}\nAssignee: {assigneeName ?? "No one"}\n" +
			(descriptionText.Length > 0 ? "Description: " + Clip(descriptionText, 400) : "(no description)");
		Stage(
			doc,
			"Create Jira issue in " + m_binding.ProjectKey + " from row",
			before: label + ": not linked",
			after: after,
			apply: () =>
			{
				// Server-side resolutions first (network, async); local writes on the UI thread.
				string createdKey = Net(async () =>
				{
					using JiraClient client = m_clientFactory();
					// Type choice order, always skipping subtask types: the requested name
					// case-insensitively, then "Task", then the first remaining type. For example,
					// "Bug" on a project with no Bug type falls back to Task.
					JiraProject project = await client.GetProjectAsync(m_binding.ProjectKey);
					JiraIssueType type = project.IssueTypes.FirstOrDefault(t =>
							!t.IsSubtask && typeName != null && t.Name.Equals(typeName, System.StringComparison.OrdinalIgnoreCase)) ??
						project.IssueTypes.FirstOrDefault(t =>
							!t.IsSubtask && t.Name.Equals("Task", System.StringComparison.OrdinalIgnoreCase)) ??
						project.IssueTypes.FirstOrDefault(t => !t.IsSubtask);
					// Throwing inside Net makes the whole apply step fail before anything is
					// created or written locally.
					if (type == null)
					{
 						throw new System.InvalidOperationException(m_binding.ProjectKey + " offers no issue type you can create.");
					}

					// Null means the draft is created with no assignee, which is also what "No
					// one" or a missing assignee gives.
					string accountId = null;
					if (assigneeName != null && !assigneeName.Equals("No one", System.StringComparison.OrdinalIgnoreCase))
					{
						// Fetches up to 200 assignable users and takes the first whose display
						// name or email matches case-insensitively; no match stops the creation.
						var assignable = await client.GetAssignableUsersAsync(m_binding.ProjectKey, MAX_LINKED_ROWS);
						accountId = assignable.FirstOrDefault(u =>
								u.DisplayName.Equals(assigneeName, System.StringComparison.OrdinalIgnoreCase) ||
								(u.EmailAddress?.Equals(assigneeName, System.StringComparison.OrdinalIgnoreCase) == true))
							?.AccountId;
						if (accountId == null)
						{
 							throw new System.InvalidOperationException($"'{assigneeName}' is not an assignable user of {m_binding.ProjectKey}.");
						}
					}

					JiraIssueDraft draft = new JiraIssueDraft(
						m_binding.ProjectKey,
						type.Id,
						summary,
						AdfRichText.ToAdf(description, out bool _),
						accountId);
					// Once this succeeds the issue exists on the site; later failures cannot undo
					// it.
					string key = await client.CreateIssueAsync(draft);
					try
					{
						// The back-link points to the document row, so the issue links back to
						// where it came from.
						await client.AddRemoteLinkAsync(
							key,
							JiraSyncOperations.RemoteLinkGlobalId(doc, item),
							JiraSyncOperations.RemoteLinkUrl(doc, item, m_binding.WebLinkBase),
							doc.File.Name + " › " + label,
							summary);
					}
					catch (System.Exception)
					{
						// The back-link is best effort; the issue already exists.
					}

					return key;
				});
				// The new issue is read back with a fresh client to get its status and assignee as
				// the site reports them.
				JiraIssue issue = Net(async () =>
				{
					using JiraClient c = m_clientFactory();
					return await c.GetIssueAsync(createdKey);
				});
				var assignable = TryAssignable();
				// All local writes happen after the site steps, so a failed creation leaves the
				// row unlinked.
				UiRun(() =>
				{
					JiraSyncOperations.LinkItem(doc, item, createdKey);
					if (issue != null)
					{
 						JiraSyncOperations.ApplyIssue(doc, item, issue);
					}

					JiraSyncOperations.SeedAssigneeChoices(doc, item.Type, assignable);
					doc.Save();
				});
				return $"Created {createdKey} and linked {label} to it.";
			});

		return Ok($"Card staged: create an issue from '{label}' ({summary}) — waiting for the user's approval.");
	}

	/// <summary>
	/// Stages a change of assignee for any parsed key; the assignee name is checked against the
	/// site only when the card is applied.
	/// </summary>
	private string ProposeAssign(JsonObject o)
	{
		string key = JiraSyncOperations.TryParseIssueKey(Str(o, "key"), m_binding.ProjectKey);
		if (key == null)
		{
 			return Error("Give an issue key (PTO-142), a bare number of the bound project, or an issue URL.");
		}

		// A missing assignee means removing the current one.
		string assignee = Str(o, "assignee") ?? "No one";
		bool unassign = assignee.Length == 0 || assignee.Equals("No one", System.StringComparison.OrdinalIgnoreCase);
		// No document is passed, so the card's path falls back to "Jira (KEY)" and the host
		// reloads afterwards.
		Stage(
			null,
			unassign ? "Remove Jira assignee" : "Assign Jira issue",
			before: $"{key}: current assignee (see jira_get_issue)",
			after: unassign ? $"{key}: No one" : $"{key}: {assignee}",
			apply: () =>
			{
				// The returned true is discarded; the call is made for its side effect and for any
				// exception it throws.
				Net(async () =>
				{
					using JiraClient client = m_clientFactory();
					string accountId = null;
					if (!unassign)
					{
						// Same lookup as in ProposeCreate: the first of up to 200 assignable users
						// matching by display name or email.
						var assignable = await client.GetAssignableUsersAsync(m_binding.ProjectKey, MAX_LINKED_ROWS);
						accountId = assignable.FirstOrDefault(u =>
								u.DisplayName.Equals(assignee, System.StringComparison.OrdinalIgnoreCase) ||
								(u.EmailAddress?.Equals(assignee, System.StringComparison.OrdinalIgnoreCase) == true))
							?.AccountId;
						if (accountId == null)
						{
 							throw new System.InvalidOperationException($"'{assignee}' is not an assignable user of {m_binding.ProjectKey}.");
						}
					}

					await client.AssignIssueAsync(key, accountId);
					return true;
				});
				// When the read-back gives null, no rows are updated, but the assignment on the
				// site still stands.
				JiraIssue issue = Net(async () =>
				{
					using JiraClient c = m_clientFactory();
					return await c.GetIssueAsync(key);
				});
				if (issue != null)
				{
					UiRun(() =>
					{
						// Every linked row with this key, matched case-insensitively and in any
						// document, takes the new fields; a document holding several such rows is
						// saved once per row.
						foreach (var (doc, item, linked) in CollectLinked(m_project))
						{
							if (linked.Equals(key, System.StringComparison.OrdinalIgnoreCase))
							{
								JiraSyncOperations.ApplyIssue(doc, item, issue);
								doc.Save();
							}
						}
					});
				}

				return unassign ? "Removed the assignee of " + key + "." : $"Assigned {key} to {assignee}.";
			});

		return Ok($"Card staged: {(unassign ? "remove the assignee of" : "assign")} {key}{(unassign ? "" : " to " + assignee)} — waiting for the user's approval.");
	}

	/// <summary>
	/// Builds the import options now and stages a card that fetches and writes the target document
	/// only after approval.
	/// </summary>
	private string ProposeImport(JsonObject o)
	{
		string jql = ScopeJql(Str(o, "jql"));
		string name = Str(o, "document_name") ?? "Jira_" + m_binding.ProjectKey;
		string folder = Str(o, "folder") ?? "Jira";
		// Default 200, clamped to 1..5000: a max of 10000 becomes 5000.
		int max = System.Math.Clamp(o["max"]?.GetValue<int>() ?? MAX_LINKED_ROWS, 1, 5000);
		JiraImportOperations.ImportOptions options = new JiraImportOperations.ImportOptions(jql, max, name, folder, m_binding.ProjectKey);
		// Defaults with key ABC give "Jira/Jira_ABC.strdoc"; a folder written as "Specs\\" becomes
		// "Specs/".
		string relative = (folder.Length == 0 ? "" : folder.TrimEnd('/', '\\') + "/") + name + ".strdoc";
		// The explicit relative path names the target file on the card even though no document
		// object is passed.
		Stage(
			null,
			"Import Jira issues into a document",
			before: $"Query: {jql}\nMaximum: {max}",
			after: relative + ": one linked row per issue (refreshed in place when it exists)",
			apply: () =>
			{
				// The issues are fetched on a worker thread first, then imported into the project
				// on the UI thread, and the summary becomes the card's result.
				var fetched = Net(async () =>
				{
					using JiraClient c = m_clientFactory();
					return await JiraImportOperations.FetchAsync(c, options);
				});
				return JiraImportOperations.Summarize(Ui(() => JiraImportOperations.ImportFetched(m_project, fetched, options)));
			},
			relativePath: relative);

		return Ok($"Card staged: import '{jql}' into {relative} — waiting for the user's approval.");
	}

	/// <summary>
	/// Counts linked rows now only for the card text; the apply step collects the rows again, so
	/// the actual number refreshed may differ.
	/// </summary>
	private string ProposeRefresh()
	{
		int count = CollectLinked(m_project).Count;
		if (count == 0)
		{
 			return Error("No rows are linked to Jira yet, so there is nothing to refresh.");
		}

		Stage(
			null,
			"Refresh Jira statuses of linked rows",
			before: $"{count} linked row(s) with their last known status/assignee",
			after: $"{count} linked row(s) with the site's current status/assignee",
			apply: () =>
			{
				// Rows on the UI thread (applied below on the same thread); the fetches on the worker.
				var rows = Ui(() => JiraSyncOperations.CollectLinkedRows(m_project));
				// Only the site requests leave the UI thread; the rows collected just above are
				// read and written on the UI thread.
				var fetched = Net(async () =>
				{
					using JiraClient c = m_clientFactory();
					return await JiraSyncOperations.FetchRefreshAsync(c, rows, m_binding.ProjectKey);
				});
				var result = Ui(() => JiraSyncOperations.ApplyRefresh(rows, fetched));
				// Reports the first log line of the refresh, or a generic message when the log is
				// empty.
				return result.Log.FirstOrDefault() ?? "Refreshed.";
			});

		return Ok($"Card staged: refresh {count} linked row(s) — waiting for the user's approval.");
	}

	/// <summary>Adds one change card to the host's pending list.</summary>
	private void Stage(IStructuredDocument document, string action, string before, string after, System.Func<string> apply, string relativePath = null)
	{
		// Path precedence: an explicit relative path, then the document's path, then "Jira (KEY)".
		// ReloadAfter is set only when no single document is passed.
		m_stage(new PendingFileChange
		{
			RelativePath = relativePath ?? document?.File.ProjectRelativePath
				?? $"Jira ({m_binding.ProjectKey})",
			Action = action,
			BeforePreview = before,
			AfterPreview = after,
			ReloadAfter = document == null,
			ApplyFn = apply
		});
	}

	#endregion

	#region Threading helpers (static: usable inside lambdas without capturing the instance)

	/// <summary>Runs a Jira call synchronously on a background thread (the host calls ApplyFn synchronously too).</summary>
	private static T Net<T>(System.Func<Task<T>> work)
	{
		// Task.Run starts the async work on the thread pool, away from the UI context, so blocking
		// here does not wait on a continuation queued to that same thread; GetResult rethrows the
		// original exception rather than an AggregateException.
		return Task.Run(work).GetAwaiter().GetResult();
	}

	/// <summary>Runs work on the UI dispatcher (synchronously when already there).</summary>
	private static void UiRun(System.Action work)
	{
		// With no WPF application the work runs inline on the current thread.
		System.Windows.Threading.Dispatcher dispatcher = System.Windows.Application.Current?.Dispatcher;
		if (dispatcher == null || dispatcher.CheckAccess())
		{
			work();
		}
		else
		{
			// Invoke blocks until the work finishes on the UI thread, so the apply step stays
			// sequential.
			dispatcher.Invoke(work);
		}
	}

	private static T Ui<T>(System.Func<T> work)
	{
		System.Windows.Threading.Dispatcher dispatcher = System.Windows.Application.Current?.Dispatcher;
		// Same rule as UiRun, returning the work's value to the caller's thread.
		return dispatcher != null && !dispatcher.CheckAccess() ? dispatcher.Invoke(work) : work();
	}

	#endregion

	#region Site and document resolution

	/// <summary>
	/// Used only for seeding assignee choices, so any failure gives an empty list instead of
	/// failing the apply step.
	/// </summary>
	private IReadOnlyList<JiraUser> TryAssignable()
	{
		try
		{
			return Net(async () =>
			{
				using JiraClient c = m_clientFactory();
				return await c.GetAssignableUsersAsync(m_binding.ProjectKey, MAX_LINKED_ROWS);
			});
		}
		catch (System.Exception)
		{
			return System.Array.Empty<JiraUser>();
		}
	}

	/// <summary>
	/// Keeps an assistant-written query inside the bound project: adds the project term
	/// when the query never names a project.
	/// </summary>
	private string ScopeJql(string jql)
	{
		// A missing or blank query becomes every issue of the bound project, newest update first.
		string text = (jql ?? string.Empty).Trim();
		if (text.Length == 0)
		{
 			return "project = " + m_binding.ProjectKey + " ORDER BY updated DESC";
		}

		// Any whole word "project" leaves the query unchanged, including one naming a different
		// project.
		if (Regex.IsMatch(text, @"\bproject\b", RegexOptions.IgnoreCase))
		{
 			return text;
		}

		// Inject before a trailing ORDER BY, the canonical place of a sort clause.
		Match order = Regex.Match(text, @"\border\s+by\b.*$", RegexOptions.IgnoreCase);
		string body = order.Success ? text.Substring(0, order.Index).Trim() : text;
		string sort = order.Success ? " " + order.Value.Trim() : string.Empty;
		return body.Length == 0
			? $"project = {m_binding.ProjectKey}" + sort
			: $"project = {m_binding.ProjectKey} AND ({body})" + sort;
	}

	/// <summary>Resolves the document and the row of a propose tool's arguments.</summary>
	private string ResolveRow(JsonObject o, out IStructuredDocument document, out IStructuredDocumentItem item)
	{
		// Both outs are assigned first so every return path leaves them set; null marks success
		// and any string is a message for the model.
		document = null;
		item = null;
		string documentRef = Str(o, "document");
		string rowRef = Str(o, "row");
		if (string.IsNullOrWhiteSpace(documentRef) || string.IsNullOrWhiteSpace(rowRef))
		{
			return "Give both 'document' and 'row'.";
		}

		document = FindDocument(m_project, documentRef);
		if (document == null)
		{
			return "No structured document matches '" + documentRef + "' (use jira_linked_rows or the project tree for names).";
		}

		item = FindRow(document, rowRef);
		return item == null
			? $"No row of '{document.File.Name}' matches '{rowRef}' (use its ID, its first text cell, or its 1-based number)."
			: null;
	}

	/// <summary>Finds a structured document by project-relative path or file name (case-insensitive).</summary>
	private static IStructuredDocument FindDocument(IProjectItemContainer container, string reference)
	{
		// Slashes are normalised and the leading slash is dropped, so "\\Specs\\Req" and
		// "Specs/Req.strdoc" are compared the same way.
		string wanted = reference.Replace('\\', '/').Trim().TrimStart('/');
		string wantedName = Path.GetFileName(wanted);
		IStructuredDocument byName = null;
		foreach (IProjectItem item in container.Items)
		{
			// Only openable structured documents whose loaded document is an IStructuredDocument
			// are candidates.
			if (item is IFile file && file.FileType == IFile.EFileType.StructuredDocument && file.IsDocumentOpenable
				&& file.Document is IStructuredDocument doc)
			{
				string relative = file.ProjectRelativePath.Replace('\\', '/').TrimStart('/');
				if (SameName(relative, wanted))
				{
 					// A path match returns at once; a match on the file name alone is only
 					// remembered.
 					return doc; // an exact relative path always wins
				}

				// Keeps the first file-name match in depth-first order; later matches never
				// replace it.
				byName ??= SameName(file.Name, wantedName) ? doc : null;
			}

			// Searches nested containers with the original reference; a path match found there
			// returns at once, and otherwise their result can become the remembered name match.
			if (item is IProjectItemContainer inner && FindDocument(inner, reference) is { } found)
			{
				string foundRelative = found.File.ProjectRelativePath.Replace('\\', '/').TrimStart('/');
				if (SameName(foundRelative, wanted))
				{
 					return found;
				}

				byName ??= found;
			}
		}

		return byName;
	}

	private static bool SameName(string actual, string wanted)
	{
		// Matches with or without the ".strdoc" extension on either side, so "Specs/Req" equals
		// "Specs/Req.strdoc".
		return System.String.Equals(actual, wanted, System.StringComparison.OrdinalIgnoreCase) ||
			System.String.Equals(StripStrDoc(actual), StripStrDoc(wanted), System.StringComparison.OrdinalIgnoreCase);
	}

	private static string StripStrDoc(string name)
	{
		// The range drops the seven characters of ".strdoc".
		return name.EndsWith(".strdoc", System.StringComparison.OrdinalIgnoreCase)
			? name[..^7]
			: name;
	}

	private static bool DocumentMatches(IStructuredDocument doc, string filter)
	{
		string wanted = filter.Replace('\\', '/').Trim().TrimStart('/');
		// Accepts either a file-name match or a full relative-path match, with the same ".strdoc"
		// tolerance.
		return SameName(doc.File.Name, Path.GetFileName(filter)) ||
			SameName(doc.File.ProjectRelativePath.Replace('\\', '/').TrimStart('/'), wanted);
	}

	/// <summary>Finds a row of a document: by any text cell (ID first in practice), or a 1-based number.</summary>
	private static IStructuredDocumentItem FindRow(IStructuredDocument document, string reference)
	{
		// Rows are checked in document order and the first match wins: any plain-text cell equal
		// to the trimmed reference (case-insensitive), then the row label.
		string wanted = reference.Trim();
		foreach (IStructuredDocumentItem candidate in document.Items)
		{
			foreach (var value in candidate.AttributeValues)
			{
				if (value is PelteRa.Models.Common.Attributes.Values.IPlainTextAttributeValue plain &&
					!System.String.IsNullOrEmpty(plain.Value) &&
					System.String.Equals(plain.Value.Trim(), wanted, System.StringComparison.OrdinalIgnoreCase))
				{
 					return candidate;
				}
			}
			if (System.String.Equals(JiraSyncOperations.RowLabel(candidate), wanted, System.StringComparison.OrdinalIgnoreCase))
			{
				return candidate; // no ID column: first text cell
			}
		}
		// Numbers are tried only after no text matched: "3" gives Items[2], but a row whose text
		// cell reads "3" wins over the third row.
		if (int.TryParse(wanted, out int number) && number >= 1 && number <= document.Items.Count)
		{
			return document.Items[number - 1];
		}

		return null;
	}

	/// <summary>Every row of every structured document that carries the Jira link.</summary>
	private static List<(IStructuredDocument Document, IStructuredDocumentItem Item, string Key)> CollectLinked(IProject project)
	{
		return JiraSyncOperations.CollectLinkedRows(project);
	}

	/// <summary>A cell's display text (choices joined for a selection, the raw value for text).</summary>
	private static string CellText(IStructuredDocumentItem item, string column)
	{
		// Uses the first attribute with this exact name; a missing cell or any other value type
		// gives an empty string.
		var value = item.AttributeValues.FirstOrDefault(a => a.Name == column);
		return value switch
		{
			PelteRa.Models.Common.Attributes.Values.ISelectionAttributeValue selection =>
				string.Join(", ", selection.Value.SelectedChoices.Select(c => c.Name)),
			PelteRa.Models.Common.Attributes.Values.IPlainTextAttributeValue plain => plain.Value ?? string.Empty,
			_ => string.Empty
		};
	}

	#endregion

	#region Formatting and JSON-argument helpers

	/// <summary>
	/// Summary fields always; reporter, created date, labels and the description (plain text,
	/// clipped to 2000 characters) only for a single-issue read. A null assignee is shown as "No
	/// one".
	/// </summary>
	private static JsonObject IssueJson(JiraIssue issue, bool withDescription)
	{
		var o = new JsonObject
		{
			["key"] = issue.Key,
			["summary"] = issue.Summary,
			["status"] = issue.Status,
			["assignee"] = issue.Assignee ?? "No one",
			["type"] = issue.IssueType,
			["priority"] = issue.Priority,
			["updated"] = issue.Updated?.ToString("yyyy-MM-dd HH:mm")
		};
		if (withDescription)
		{
			o["reporter"] = issue.Reporter;
			o["created"] = issue.Created?.ToString("yyyy-MM-dd HH:mm");
			o["labels"] = issue.Labels == null ? null : string.Join(", ", issue.Labels);
			o["description"] = Clip(AdfRichText.ToPlainText(issue.Description), MAX_DESCRIPTION_CHARS);
		}

		return o;
	}

	/// <summary>Turns a tool result into readable text for a chat citation block.</summary>
	private static string FormatForChat(string name, string result)
	{
		// Output that is not a JSON object is shown raw, clipped to 600 characters.
		JsonObject root;
		try
		{
			root = JsonNode.Parse(result) as JsonObject;
		}
		catch
		{
			root = null;
		}

		if (root == null)
		{
 			return name + ": " + Clip(result, 600);
		}

		// Checked in this order: error, message, issue list, row list, single issue. The first key
		// present decides the format.
		if (root["error"] is { } error)
		{
 			return name + ": ⚠ " + error.GetValue<string>();
		}

		if (root["message"] is { } message)
		{
 			return name + ": " + message.GetValue<string>();
		}

		var sb = new StringBuilder();
		if (root["issues"] is JsonArray issues)
		{
			sb.Append(name).Append(" — ").Append(root["count"]).Append(" issue(s) for `").Append(root["query"]).Append("`:\n\n");
			sb.Append("| Key | Summary | Status | Assignee |\n|---|---|---|---|\n");
			foreach (JsonNode i in issues)
			{
				// Summaries are clipped to 60 characters so the markdown table stays readable.
				sb.Append("| ").Append(i?["key"]).Append(" | ").Append(Clip(i?["summary"]?.GetValue<string>() ?? "", 60))
					.Append(" | ").Append(i?["status"]).Append(" | ").Append(i?["assignee"]).Append(" |\n");
			}

			return sb.ToString().TrimEnd();
		}

		if (root["rows"] is JsonArray rows)
		{
			sb.Append(name).Append(" — ").Append(root["count"]).Append(" linked row(s):\n\n");
			sb.Append("| Document | Row | Key | Status | Assignee |\n|---|---|---|---|---|\n");
			foreach (JsonNode r in rows)
			{
				sb.Append("| ").Append(r?["document"]).Append(" | ").Append(Clip(r?["row"]?.GetValue<string>() ?? "", 40))
					.Append(" | ").Append(r?["key"]).Append(" | ").Append(r?["status"]).Append(" | ").Append(r?["assignee"]).Append(" |\n");
			}

			return sb.ToString().TrimEnd();
		}

		// A single-issue result carries "key" at the top level; the reporter line appears only
		// when description fields were included.
		if (root["key"] != null)
		{
			sb.Append(name).Append(" — **").Append(root["key"]).Append("** ").Append(root["summary"]).Append("\n\n");
			sb.Append("- Status: ").Append(root["status"]).Append(" · Assignee: ").Append(root["assignee"])
				.Append(" · Type: ").Append(root["type"]).Append(" · Priority: ").Append(root["priority"]).Append('\n');
			if (root["reporter"] != null)
			{
				sb.Append("- Reporter: ").Append(root["reporter"]).Append(" · Created: ").Append(root["created"])
					.Append(" · Updated: ").Append(root["updated"]).Append(" · Labels: ").Append(root["labels"]).Append('\n');
			}

			string description = root["description"]?.GetValue<string>();
			if (description != null && description.Length > 0)
			{
				sb.Append('\n').Append(description);
			}

			return sb.ToString().TrimEnd();
		}

		return name + ": " + Clip(result, 600);
	}

	/// <summary>A string argument of a tool call (empty counted as absent).</summary>
	private static string Str(JsonObject o, string key)
	{
		// Values that are not strings, such as numbers, and blank strings count as absent;
		// anything kept is trimmed.
		return o[key] is JsonValue value && value.TryGetValue<string>(out string text) &&
			!System.String.IsNullOrWhiteSpace(text)
				? text.Trim()
				: null;
	}

	private static string Clip(string text, int max)
	{
		// Longer text keeps max-1 characters plus an ellipsis: 500 characters clipped to 400 give
		// 399 and "…".
		return text.Length <= max ? text : text[..(max - 1)] + "…";
	}

	private static string Ok(string message)
	{
		// Its "message" field is what FormatForChat shows for a staged card.
		return new JsonObject { ["ok"] = true, ["message"] = message }.ToJsonString();
	}

	private static string Error(string message)
	{
		// FormatForChat shows this "error" field with a warning sign.
		return new JsonObject { ["error"] = message }.ToJsonString();
	}

	#endregion
}
