using System;
using System.Globalization;
using PelteRa.Assessment.Core.Versioning;

namespace PelteRa.ViewModels.Services.Versioning;

/// <summary>
/// Renders an <see cref="AuditEntry"/> as the sentence a reviewer will read, and the action code as the
/// heading beside it. The log keeps its stable dotted codes (<see cref="AuditEntry.Action"/>); this is the
/// interpretation layer over them.
///
/// Codes with no template still get a readable heading rather than being shown raw.
/// </summary>
public static class AuditNarrator
{
	/// <summary>
	/// These codes are stored in the log, so changing a value orphans existing entries from their
	/// heading and template.
	/// </summary>
	public const string ACTION_BASELINE_CREATED = "baseline.created";
	public const string ACTION_BASELINE_APPROVED = "baseline.approved";
	public const string ACTION_VERSION_SAVED = "version.saved";
	public const string ACTION_VERSION_RESTORED = "version.restored";
	public const string ACTION_REPO_SYNCED = "repo.synced";

	/// <summary>The act, named in plain English.</summary>
	public static string Label(string action)
	{
		// A null, empty or blank code still gets a heading, so no row is ever left without one.
		if (string.IsNullOrWhiteSpace(action))
		{
			return "Recorded";
		}
		// Codes are trimmed before matching, so " version.saved " still maps to "Version saved";
		// unknown codes fall through to Prettify.
		return (action.Trim()) switch
		{
			ACTION_BASELINE_CREATED => "Baseline sealed",
			ACTION_BASELINE_APPROVED => "Baseline signed",
			ACTION_VERSION_SAVED => "Version saved",
			ACTION_VERSION_RESTORED => "Version restored",
			ACTION_REPO_SYNCED => "Shared with team",
			"document.sent_for_review" => "Sent for review",
			"document.approved" => "Approved",
			"document.reopened" => "Reopened",
			"records.signature_added" => "Signature added",
			"records.signature_withdrawn" => "Pending approval withdrawn",
			"policy.scope_departure_confirmed" => "Moved across a policy scope",
			"document.approval_invalidated" => "Approval invalidated",
			"document.review_invalidated" => "Review invalidated",
			"integrity.unattributed_change" => "Changed outside PelteRa",
			"integrity.document_relocated" => "Document relocated",
			"integrity.document_missing" => "Document missing",
			"key.enrolled" => "Key enrolled",
			"key.revoked" => "Key revoked",
			"key.vetted" => "Key vetted",
			"grant.expired" => "Grant expired",
			"grant.delegated" => "Access delegated",
			"grant.delegation_revoked" => "Delegation revoked",
			"key.root_transferred" => "Trust root handed on",
			"policy.changed" => "Policy changed",
			"grant.given" => "Grant given",
			"grant.revoked" => "Grant revoked",
			"access.denied" => "Refused by policy",
			"records.governance_adopted" => "Governance enabled",
			"waiver.requested" => "Waiver requested",
			"waiver.granted" => "Waiver granted",
			"waiver.denied" => "Waiver denied",
			"waiver.revoked" => "Waiver revoked",
			"waiver.expired" => "Waiver expired",
			"waiver.consumed" => "Waiver used",
			"attestation.verified" => "Verified",
			"records.violation" => "Record not covered",
			"audit.chain_broken" => "Chain broken",
			"integrity.receipt_missing" => "Changed without a save record",
			"integrity.commit_signature_missing" => "Commit not signed",
			"integrity.commit_signature_mismatch" => "Commit signature not verifying",
			"identity.clms_linked" => "CLMS account linked",
			"identity.clms_unlinked" => "CLMS account unlinked",
			_ => Prettify(action.Trim())
		};
	}

	/// <summary>One legible line for an entry.</summary>
	public static string Describe(AuditEntry entry)
	{
		// A null entry yields empty strings throughout and so renders as "Recorded: this project".
		return Describe(entry?.Action, entry?.Actor, entry?.Target, entry?.Summary);
	}

	public static string Describe(string action, string actor, string target, string summary)
	{
		string who = (actor ?? string.Empty).Trim();
		string note = (summary ?? string.Empty).Trim();

		// A non-blank summary always wins over the template; the action code is then not consulted
		// at all.
		if (note.Length > 0)
		{
			// The summary is the recorder's own words; the actor is appended only when it is not already named.
			return who.Length > 0 && !Names(note, who) ? note + " by " + who : note;
		}
		// Inputs are trimmed here, so FromTemplate may assume non-null, trimmed strings.
		return FromTemplate((action ?? string.Empty).Trim(), who, (target ?? string.Empty).Trim());
	}

	/// <summary>
	/// The chain's plain-language headline.
	/// </summary>
	public static string ChainHeadline(int entryCount, bool chainOk)
	{
		if (!chainOk)
		{
			return "Chain broken";
		}
		return entryCount == 0 ? "No activity log yet" : "Chain verified";
	}

	public static string DescribeChain(int entryCount, bool chainOk, int? brokenAtSeq)
	{
		if (!chainOk)
		{
			// brokenAtSeq may be null even when the chain fails; the message then names no entry.
			return brokenAtSeq is int brokenSeq
				? $"Entry #{brokenSeq} does not match the entry before it — the record was altered after " +
				  $"it was written. Entries before #{brokenSeq} are unaffected."
				: "The activity log's chain could not be verified.";
		}
		return entryCount == 0
			? "Nothing has been recorded in this project's activity log yet."
			: $"All {entryCount} {(entryCount == 1 ? "entry hashes" : "entries hash")} back to the one before, " +
			  "so nothing has been altered or removed.";
	}

	private static string FromTemplate(string action, string actor, string target)
	{
		// Without a target the sentence falls back to "this project", so the templates never read
		// with a blank object.
		string what = target.Length > 0 ? "'" + target + "'" : "this project";
		string by = actor.Length > 0 ? " by " + actor : string.Empty;

		return (action) switch
		{
			ACTION_BASELINE_CREATED => "Baseline " + what + " sealed" + by,
			ACTION_BASELINE_APPROVED => "Baseline " + what + " signed" + by,
			ACTION_VERSION_SAVED => "A revision of " + what + " was recorded" + by,
			ACTION_VERSION_RESTORED => what + " was restored to an earlier revision" + by,
			ACTION_REPO_SYNCED => "Changes to " + what + " were shared with the team" + by,
			"document.sent_for_review" => what + " sent for review" + by,
			"document.approved" => what + " approved" + by,
			"document.reopened" => what + " reopened for editing" + by,
			"document.approval_invalidated" => what + " changed after signing, so its approval no longer applies",
			"document.review_invalidated" => what + " changed while under review, so the review no longer covers it",
			_ => Label(action) + ": " + what + by
		};
	}

	// "document.sent_for_review" -> "Document sent for review", for codes with no heading above.
	private static string Prettify(string action)
	{
		System.Text.StringBuilder spoken = new System.Text.StringBuilder(action.Length);
		foreach (char c in action)
		{
			// Separators become spaces, so "key.root-x" becomes "key root x" before capitalising.
			spoken.Append(c is '.' or '_' or '-' ? ' ' : c);
		}

		string phrase = spoken.ToString().Trim();
		// A code made only of separators, such as "._", trims to nothing and is treated like a
		// blank code.
		if (phrase.Length == 0)
		{
			return "Recorded";
		}

		char first = char.ToUpper(phrase[0], CultureInfo.InvariantCulture);
		return first + phrase.Substring(1);
	}

	// Summaries often already lead with the actor's name, so this only appends a name the text does not
	// already carry.
	private static bool Names(string summary, string actor)
	{
		// A plain substring test, so an actor "Al" counts as named inside "Alice approved".
		return summary.Contains(actor, StringComparison.OrdinalIgnoreCase);
	}
}
