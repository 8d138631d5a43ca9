using System;
using System.Collections.Generic;
using System.Linq;

namespace PelteRa.Assessment.Core.Governance;

/// <summary>
/// The thing a user can be allowed to do.
///
/// These are the capabilities themselves. The <em>requirements</em> below say which
/// users may exercise each one and whether a second pair of eyes is needed first.
///
/// <para>
/// The original model mapped one requirement straight to one capability. Deployments
/// need finer lines: it must be possible to let someone approve content without also
/// letting them empty the records folder, and to let someone publish a team copy
/// without giving them the policy book.
/// </para>
/// </summary>
public static class Capabilities
{
    /// <summary>
    /// Ids are compared ordinally and written into signed payloads and stored files, so changing a
    /// value breaks existing signatures and records.
    /// </summary>
    public const string DocumentRead = "document.read";
    public const string DocumentEdit = "document.edit";
    public const string DocumentConfigure = "document.configure";
    public const string AttributeRemove = "attribute.remove";

    public const string ReviewRequest = "review.request";
    public const string ReviewApprove = "review.approve";
    public const string ReviewReopen = "review.reopen";

    public const string BaselineCreate = "baseline.create";
    public const string BaselineSign = "baseline.sign";

    public const string RecordsShare = "records.share";
    public const string EvidenceExport = "evidence.export";
    public const string ProjectConfigure = "project.configure";

    public const string PolicyEdit = "policy.edit";

    /// <summary>Grant or deny requests for a one-off exception to the policy.</summary>
    public const string PolicyWaive = "policy.waive";

    /// <summary>Attest that a key belongs to the named person — what admission rests on.</summary>
    public const string PolicyVet = "policy.vet";

    /// <summary>Matches every capability. Used by ownership; never granted implicitly by a person.</summary>
    public const string Any = "*";

    /// <summary>
    /// The wildcard is not in the table, so it is admitted here by name; every other id must appear
    /// in All.
    /// </summary>
    public static bool IsKnown(string id) => id == Any || ById.ContainsKey(id);

    /// <summary>
    /// Returns null for the wildcard as well as for unknown ids, since it has no entry.
    /// </summary>
    public static CapabilityInfo? Find(string id) => ById.TryGetValue(id, out var c) ? c : null;

    /// <summary>
    /// Falls back to the raw id, so an unknown capability still prints as something rather than
    /// failing.
    /// </summary>
    public static string TitleOf(string id) => id == Any ? "everything" : Find(id)?.Title ?? id;

    /// <summary>
    /// True for the positions the policy itself is signed into force with.
    ///
    /// They are project-wide BEFORE they are even in the document, so no requirement names
    /// them. A scope written against one is refused at the desk, not rejected by the governance.
    /// </summary>
    public static bool IsProjectWide(string id) => Find(id)?.ProjectWide == true;

    /// <summary>
    /// The table is the single source of known ids: IsKnown, Find and IsProjectWide all read it
    /// through ById, and delegability rests on IsKnown too.
    /// </summary>
    public static IReadOnlyList<CapabilityInfo> All { get; } = new[]
    {
        new CapabilityInfo(DocumentRead, "Read documents", "Open and read documents."),
        new CapabilityInfo(DocumentEdit, "Edit documents", "Change document contents."),
        new CapabilityInfo(DocumentConfigure, "Configure documents", "Open a document's configuration: attributes, types, views."),
        new CapabilityInfo(AttributeRemove, "Remove attributes", "Remove an attribute from a document's configuration."),

        new CapabilityInfo(ReviewRequest, "Send for review", "Move a document from Draft to In Review."),
        new CapabilityInfo(ReviewApprove, "Approve documents", "Sign a document's approval."),
        new CapabilityInfo(ReviewReopen, "Reopen documents", "Return a reviewed or approved document to Draft."),

        new CapabilityInfo(BaselineCreate, "Create baselines", "Seal a baseline of the project or a folder.", ProjectWide: true),
        new CapabilityInfo(BaselineSign, "Sign baselines", "Sign a sealed baseline.", ProjectWide: true),

        new CapabilityInfo(RecordsShare, "Share records", "Publish the project's history to the team server.", ProjectWide: true),
        new CapabilityInfo(EvidenceExport, "Export evidence", "Produce an evidence pack.", ProjectWide: true),
        new CapabilityInfo(ProjectConfigure, "Configure the project", "Team server and integration settings.", ProjectWide: true),

        new CapabilityInfo(PolicyEdit, "Edit the policy", "Change roles, grants and requirements. Held by the Owner; a policy must always keep at least one holder.", ProjectWide: true),
        new CapabilityInfo(PolicyWaive, "Grant waivers", "Grant or deny requests for a one-off exception to the policy.", ProjectWide: true),
        new CapabilityInfo(PolicyVet, "Vet signing keys", "Attest that an enrolled key belongs to the named person.", ProjectWide: true),
    };

    /// <summary>
    /// Declared after All on purpose: static initializers run in textual order, so moving this
    /// above All would build from a null list and fail type initialization. Ordinal matching means
    /// "Review.Approve" is not known. A duplicate id in All throws when the type is first used.
    /// </summary>
    private static readonly Dictionary<string, CapabilityInfo> ById = All.ToDictionary(c => c.Id, StringComparer.Ordinal);
}
