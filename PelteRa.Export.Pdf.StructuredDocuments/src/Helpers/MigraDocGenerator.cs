/*
 * Builds the MigraDoc document for a structured-document PDF export. GenerateDocument normalizes
 * the options, plans the layout, then adds sections in a fixed order: an optional cover, an
 * optional table of contents, and the content section that holds running matter and items. One
 * HeadingRegistry, one RichTextRenderer and one ItemRenderer are created per call and shared by
 * the TOC, bookmark lookup and layout renderers, so they all work from the same headings. The
 * private helpers turn the context into document info, the cover metadata rows, the running header
 * model and the lifecycle state text.
 */
using System.Globalization;
using MigraDocCore.DocumentObjectModel;
using PelteRa.Models.Common.Identification;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Components.StructuredDocuments.Items;

namespace PelteRa.Export.Pdf.StructuredDocuments.Helpers;

/// <summary>
///   Turns a <see cref="PdfExportContext"/> into a MigraDoc document: optional cover page, optional table of
///   contents, then the running matter with title header, export line and watermark. Headings come from
///   one registry, so the TOC entries and the bookmarks both come from the same source.
/// </summary>
/// <seealso cref="LayoutPlanner"/>
/// <seealso cref="ItemRenderer"/>
internal static class MigraDocGenerator
{
    // How much of the printable height an embedded image may take.
    private const double MAX_IMAGE_SHARE = 0.60;

    #region CLASS METHODS

    /// <summary>
    ///   Builds the MigraDoc document for the given export context.
    /// </summary>
    /// <param name="context">What to render: document content, columns, options and provenance.</param>
    /// <returns>An unsaved MigraDoc document.</returns>
    public static MigraDocCore.DocumentObjectModel.Document GenerateDocument(PdfExportContext context)
    {
        // The context is rebuilt with the normalized options so later reads of context.Options,
        // such as the watermark check in BuildRunning, see the same values as this method.
        PdfExportOptions options = context.Options.Normalized();
        context = context with { Options = options };

        LayoutPlan basePlan = LayoutPlanner.Plan(context);
        // Report layout reads one size larger, capped at MAX_BODY_FONT_SIZE; for example 10
        // becomes 11 unless that passes the cap, while other layouts keep the option as given.
        double bodyFontSize = basePlan.Layout == EPdfLayout.Report ? Math.Min(options.BodyFontSize + 1.0, PdfExportOptions.MAX_BODY_FONT_SIZE) : options.BodyFontSize;
        LayoutPlan plan     = basePlan with { BodyFontSize = bodyFontSize };

        MigraDocCore.DocumentObjectModel.Document document = new();
        // Styles, rich-text settings and the item renderer all get this same adjusted size, so
        // body text and estimates agree.
        PelteRaHouseStyle.ApplyStyles(document, bodyFontSize);
        FillInfo(document, context);

        // The registry is built before any section so the TOC entries and the BookmarkFor lookup
        // given to the rich-text renderer come from one heading set.
        HeadingRegistry headings = new(context);

        if (options.IncludeCover)
        {
            Section coverSection = document.AddSection();
            // Cover and TOC pages are always landscape non-content pages, whatever orientation the
            // plan picked for the content.
            PelteRaHouseStyle.SetupPage(coverSection, options.PageSize, landscape: true, contentPage: false);
            PelteRaHouseStyle.AddCover(coverSection, BuildCover(context));
        }
        // A requested TOC is still skipped when the registry holds fewer than MIN_TOC_ENTRIES
        // (two) headings.
        if (options.IncludeTableOfContents && headings.Count >= MIN_TOC_ENTRIES)
        {
            Section tocSection = document.AddSection();
            PelteRaHouseStyle.SetupPage(tocSection, options.PageSize, landscape: true, contentPage: false);
            // The TOC width must use the same landscape flag as its SetupPage call; otherwise
            // entries are sized for a different page width.
            PelteRaHouseStyle.AddTableOfContents(tocSection, headings.TocEntries(), PelteRaHouseStyle.PrintableWidth(options.PageSize, landscape: true));
        }

        Section contentSection = document.AddSection();
        // Only the content section follows the planned orientation, and in this method only it
        // receives the running matter with title, export line and watermark.
        PelteRaHouseStyle.SetupPage(contentSection, options.PageSize, plan.Landscape, contentPage: true);
        PelteRaHouseStyle.AddRunningMatter(contentSection, BuildRunning(context));

        // Images may take MAX_IMAGE_SHARE of the printable height; a printable height of 500
        // allows images up to 300.
        RichTextRenderSettings renderSettings = new(
                FontSize           : bodyFontSize,
                MaxImageHeight     : plan.PrintableHeight * MAX_IMAGE_SHARE,
                DocumentId         : context.Document.UniqueId,
                BookmarkForItem    : headings.BookmarkFor,
                DocumentNameResolver: context.DocumentNameResolver);
        RichTextRenderer richText = new(renderSettings);
        ItemRenderer renderer = new(context, plan, headings, richText, bodyFontSize);

        // Report goes to ReportLayoutRenderer; every other layout value falls to the table
        // renderer.
        switch (plan.Layout)
        {
            case EPdfLayout.Report:
                new ReportLayoutRenderer(context, plan, headings, renderer).Render(contentSection);
                break;
            default:
                new TableLayoutRenderer(context, plan, headings, richText, renderer).Render(contentSection);
                break;
        }

        return document;
    }

    /// <summary>
    ///   Builds a default export context for a document and its resolved column set.
    /// </summary>
    /// <param name="document">The structured document.</param>
    /// <param name="columns">The columns to show.</param>
    /// <returns>A context using the current user and time.</returns>
    public static PdfExportContext DefaultContext(
            IStructuredDocument                   document,
            IEnumerable<IAttributesExportConfiguration> columns) =>
            new()
            {
                Document   = document,
                Columns    = columns.ToList(),
                ExportedBy = Environment.UserName,
                ExportedAt = DateTimeOffset.Now
            };

    /// <summary>
    /// Copies title, author, subject and keywords into the document info; blank values leave Author
    /// and Keywords unset rather than empty.
    /// </summary>
    private static void FillInfo(MigraDocCore.DocumentObjectModel.Document document, PdfExportContext context)
    {
        document.Info.Title   = context.EffectiveTitle;
        if (!string.IsNullOrWhiteSpace(context.ExportedBy))
            document.Info.Author = context.ExportedBy;
        document.Info.Subject =
                string.IsNullOrWhiteSpace(context.ProjectName)
                        ? "PelteRa structured document"
                        : "PelteRa structured document, " + context.ProjectName;

        // Keywords keep the order project, view, lifecycle state, baseline name, joined by a comma
        // and a space.
        List<string> keywords = [];
        if (!string.IsNullOrWhiteSpace(context.ProjectName))
            keywords.Add(context.ProjectName);
        if (!string.IsNullOrWhiteSpace(context.ViewName))
            keywords.Add(context.ViewName!);
        if (context.Lifecycle is not null)
            keywords.Add(context.Lifecycle.State);
        if (context.Baseline is not null)
            keywords.Add(context.Baseline.Name);
        if (keywords.Count > 0)
            document.Info.Keywords = string.Join(", ", keywords);
    }

    /// <summary>
    /// Collects the cover metadata rows in display order; Document and View always appear, with
    /// fallbacks when their values are blank.
    /// </summary>
    private static PdfCoverModel BuildCover(PdfExportContext context)
    {
        List<KeyValuePair<string, string>> metadata = [];

        if (!string.IsNullOrWhiteSpace(context.ProjectName))
            metadata.Add(new("Project", context.ProjectName!));

        // A blank document path falls back to the file name of the document.
        metadata.Add(new(
                "Document",
                string.IsNullOrWhiteSpace(context.DocumentPath)
                        ? context.Document.File.Name
                        : context.DocumentPath!));

        metadata.Add(new("View", string.IsNullOrWhiteSpace(context.ViewName) ? "Current layout" : context.ViewName!));

        if (context.Lifecycle is not null)
            metadata.Add(new("State", StateText(context.Lifecycle, detailed: true)));

        // A baseline shows its name and local creation date; without one, "Not baselined" appears
        // only when lifecycle data exists, and with neither no Baseline row is added.
        if (context.Baseline is not null)
            metadata.Add(new("Baseline", $"{context.Baseline.Name} ({context.Baseline.CreatedUtc.ToLocalTime():yyyy-MM-dd})"));
        else if (context.Lifecycle is not null)
            metadata.Add(new("Baseline", "Not baselined"));

        // Invariant culture keeps the timestamp format the same on every machine; the exporter
        // name is appended only when not blank.
        string exportedLine = context.ExportedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        if (!string.IsNullOrWhiteSpace(context.ExportedBy))
            exportedLine += " by " + context.ExportedBy;
        metadata.Add(new("Exported", exportedLine));

        string versionLine = string.IsNullOrWhiteSpace(context.AppVersion)
                ? "Generated with PelteRa"
                : "Generated with PelteRa " + context.AppVersion;

        return new PdfCoverModel(context.EffectiveTitle, context.ProjectName, metadata, versionLine);
    }

    /// <summary>
    /// Builds the header model: title, optional view line, export timestamp, and a state label and
    /// watermark that exist only when lifecycle data is present.
    /// </summary>
    private static PdfRunningModel BuildRunning(PdfExportContext context)
    {
        string? view = string.IsNullOrWhiteSpace(context.ViewName) ? null : "View: " + context.ViewName!;
        string  exported = "Exported " + context.ExportedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

        string? stateLabel = null;
        string? watermark  = null;

        if (context.Lifecycle is not null)
        {
            stateLabel = StateText(context.Lifecycle, detailed: false).ToUpperInvariant();
            // A watermark is set only for an unapproved state with the option on; "In review",
            // case-insensitive, gives IN REVIEW and any other unapproved state gives DRAFT.
            if (!context.Lifecycle.IsApproved && context.Options.WatermarkWhenNotApproved)
                watermark = context.Lifecycle.State.Equals("In review", StringComparison.OrdinalIgnoreCase)
                        ? "IN REVIEW"
                        : "DRAFT";
        }

        return new PdfRunningModel(context.EffectiveTitle, view is null ? null : view, exported, stateLabel, watermark);
    }

    /// <summary>
    /// Gives a short form for the header and a detailed form for the cover; an unapproved state is
    /// returned as is, except that detailed "Draft" becomes "Draft, not approved".
    /// </summary>
    private static string StateText(PdfLifecycleInfo lifecycle, bool detailed)
    {
        if (!lifecycle.IsApproved)
            return detailed && lifecycle.State.Equals("Draft", StringComparison.OrdinalIgnoreCase)
                    ? "Draft, not approved"
                    : lifecycle.State;

        // An approved state with no approval records reads just "Approved" in both forms.
        if (lifecycle.Approvals.Count == 0)
            return "Approved";

        // The short form dates the approval by the last entry in Approvals, in local time.
        if (!detailed)
            return "Approved " +
                   lifecycle.Approvals[^1].SignedUtc.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // Each signer reads as name, role and local date, plus assurance and waiver id only when
        // present, and signers are joined with a semicolon.
        IEnumerable<string> signers = lifecycle.Approvals.Select(
                a => $"{a.Name} ({a.Role}, {a.SignedUtc.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}" +
                     (string.IsNullOrEmpty(a.Assurance) ? string.Empty : ", " + a.Assurance) +
                     (string.IsNullOrEmpty(a.WaiverId) ? string.Empty : ", under waiver " + a.WaiverId) + ")");

        return "Approved, signed by " + string.Join("; ", signers);
    }

    /// <summary>
    /// Smallest registry count for which a requested table of contents is added.
    /// </summary>
    private const int MIN_TOC_ENTRIES = 2;

    #endregion
}
