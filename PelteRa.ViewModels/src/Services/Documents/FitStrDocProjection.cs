/*
 * Turns a FIT reliability prediction into a structured document made of a title item, a Markdown
 * summary item and one item per component row with cells for designator, family, FIT and share.
 * Project loads or receives an SfitProject, derives its summary and rows through FitProjection,
 * and hands the items and column specs to a StrDocBuilder over the injected container.
 */
using PelteRa.Assessment.Core.Fit;
using PelteRa.Models.Projects;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace PelteRa.ViewModels.Services.Documents;

public sealed class FitStrDocProjection
{
    /// <summary>
    /// These names serve both as column names in Columns and as keys in Cells, so a value only
    /// lands in its column while the two agree.
    /// </summary>
    public const string DESIGNATOR_COLUMN = "Designator";

    public const string FAMILY_COLUMN = "Family";

    public const string FIT_COLUMN = "FIT";

    public const string SHARE_COLUMN = "Share (%)";

    private readonly IProjectItemContainer m_container;

    public FitStrDocProjection(IProjectItemContainer container)
    {
        m_container = container;
    }

    public string Project(string sfitPath, string documentName = null)
    {
        SfitProject prediction = PelteRa.Assessment.Core.Fit.SfitProject.Load(sfitPath);
        // Without a given name, the document is named after the file: board.sfit gives "board FIT
        // results".
        return Project(prediction, documentName ?? Path.GetFileNameWithoutExtension(sfitPath) + " FIT results");
    }

    public string Project(SfitProject prediction, string documentName)
    {
        if (prediction == null)
        {
            throw new ArgumentNullException(nameof(prediction));
        }

        FitSummary summary = FitProjection.Summarize(prediction);
        IReadOnlyList<FitComponentRow> rows = FitProjection.Rows(prediction);
        // The title and summary come first; row items follow in the order FitProjection.Rows
        // returns them, each labelled "designator — family".
        List<StrDocBuilder.DocItem> items = new List<StrDocBuilder.DocItem>
        {
            new StrDocBuilder.DocItem("Title", null, documentName, false, false, null, 1),
            new StrDocBuilder.DocItem("Info", null, SummaryMarkdown(summary), false, false, null, 2)
        };
        foreach (FitComponentRow row in rows)
        {
            items.Add(new StrDocBuilder.DocItem("Info", null, row.Designator + " — " + row.Family, false, false, Cells(row), 2));
        }

        // A new builder is created on each call over the same container.
        return new StrDocBuilder(m_container).Build(documentName, items, Columns());
    }

    /// <summary>Renders the headline numbers of a <see cref="FitSummary"/> as Markdown for the report.</summary>
    public static string SummaryMarkdown(FitSummary summary)
    {
        if (summary == null)
        {
            throw new ArgumentNullException(nameof(summary));
        }

        List<string> paragraphs = new List<string>();
        // Pluralises by count: 1 gives "component", while 0 or 3 give "components".
        paragraphs.Add($"**Total: {FitProjection.FormatFit(summary.TotalFit)} FIT** "
            + $"over {summary.ComponentCount} component{(summary.ComponentCount == 1 ? string.Empty : "s")}.");
        if (summary.MtbfHours is double mtbf)
        {
            // Invariant N0 rounds to whole hours with comma grouping, so 1234567.8 becomes
            // "1,234,568 h."; the line is left out when MtbfHours is null.
            paragraphs.Add("MTBF " + mtbf.ToString("N0", CultureInfo.InvariantCulture) + " h.");
        }

        if (!string.IsNullOrWhiteSpace(summary.MissionProfileName))
        {
            paragraphs.Add("Mission profile: " + summary.MissionProfileName + ".");
        }

        if (summary.NonFiniteComponents.Count > 0)
        {
            paragraphs.Add("Underspecified components (their failure rate is not a number): "
                + string.Join(", ", summary.NonFiniteComponents) + ".");
        }

        // Lines for missing values are left out rather than left blank, and paragraphs are
        // separated by one blank line.
        return string.Join("\n\n", paragraphs);
    }

    private static IReadOnlyList<TableStrDocBuilder.ColumnSpec> Columns()
    {
        return new TableStrDocBuilder.ColumnSpec[]
        {
            new TableStrDocBuilder.ColumnSpec(DESIGNATOR_COLUMN, "PlainText", null, 64),
            new TableStrDocBuilder.ColumnSpec(FAMILY_COLUMN, "PlainText", null, 64),
            new TableStrDocBuilder.ColumnSpec(FIT_COLUMN, "Real"),
            new TableStrDocBuilder.ColumnSpec(SHARE_COLUMN, "Real")
        };
    }

    private static IReadOnlyDictionary<string, string> Cells(FitComponentRow row)
    {
        // Share is scaled to percent with at most three decimals: 0.12345 gives "12.345" and 0.5
        // gives "50".
        Dictionary<string, string> cells = new Dictionary<string, string>
        {
            [DESIGNATOR_COLUMN] = row.Designator,
            [FAMILY_COLUMN] = row.Family,
            [SHARE_COLUMN] = (row.Share * 100.0).ToString("0.###", CultureInfo.InvariantCulture)
        };
        // A NaN or infinite FIT leaves the FIT key out of the dictionary, and R formatting keeps
        // finite values round-trippable.
        if (double.IsFinite(row.Fit))
        {
            cells[FIT_COLUMN] = row.Fit.ToString("R", CultureInfo.InvariantCulture);
        }

        return cells;
    }
}
