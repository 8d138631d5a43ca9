using MigraDocCore.DocumentObjectModel;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Components.StructuredDocuments.Items;

namespace PelteRa.Export.Pdf.StructuredDocuments.Helpers;

#region CLASSES: Layout renderers

/// <summary>The report model: headings and labelled blocks, short items kept on one page.</summary>
/// <seealso cref="TableLayoutRenderer"/>
internal sealed class ReportLayoutRenderer
{
    private readonly PdfExportContext m_context;
    private readonly LayoutPlan m_plan;
    private readonly HeadingRegistry m_headings;
    private readonly ItemRenderer m_items;

    public ReportLayoutRenderer(
            PdfExportContext context,
            LayoutPlan plan,
            HeadingRegistry headings,
            ItemRenderer items)
    {
        m_context  = context;
        m_plan     = plan;
        m_headings = headings;
        m_items    = items;
    }

    public void Render(Section section)
    {
        ContentTarget target = new(section, m_plan.PrintableWidth);
        double        oneThird = m_plan.PrintableHeight / 3.0;
        // The exported items are copied once so that indexing and the Count used for the last-item
        // check stay fixed during rendering.
        IReadOnlyList<IStructuredDocumentItem> items = new List<IStructuredDocumentItem>(m_context.ExportedItems);

        for (int i = 0; i < items.Count; i++)
        {
            IStructuredDocumentItem item = items[i];
            HeadingInfo?            heading = m_headings.Find(item);

            // The element count before rendering marks where this item's output starts, so only
            // its own paragraphs are chained.
            int start = section.Elements.Count;

            if (heading is not null)
            {
                m_items.RenderHeading(target, heading, decorate: null);
            }
            else
            {
                bool last = i == items.Count - 1;
                // The last item gets no closing rule; every other item is closed with one.
                m_items.RenderBlock(target, item, m_context.Columns, closingRule: !last);

                // A short item stays on one page: keep its paragraphs together so it
                // never splits at a page foot.
                double estimated = LayoutPlanner.EstimateRowHeight(
                        item,
                        [ new PlannedColumn(
                                  new AttributesExportConfiguration("Contents", m_plan.PrintableWidth, EAttributeDataType.RichText),
                                  m_plan.PrintableWidth,
                                  true,
                                  false,
                                  0) ],
                        m_plan.BodyFontSize,
                        m_plan.PrintableHeight * 0.60);

                // Only items estimated under a third of the printable height are kept together;
                // taller items may split, so the layout never pushes large gaps onto a new page.
                if (estimated < oneThird)
                    KeepTogether(
                            section,
                            start);
            }
        }
    }

    /// <summary>Marks the paragraphs from <paramref name="start"/> on as keep-together, chained so the run never breaks.</summary>
    private static void KeepTogether(Section section, int start)
    {
        int count = section.Elements.Count;
        for (int i = start; i < count; i++)
        {
            switch (section.Elements[i])
            {
                case Paragraph paragraph:
                    paragraph.Format.KeepTogether = true;
                    // Keep-with-next is left off the last element so the chain does not also bind
                    // the following item to this one.
                    if (i < count - 1)
                        paragraph.Format.KeepWithNext = true;
                    break;
                case MigraDocCore.DocumentObjectModel.Tables.Table table:
                    table.KeepTogether = true;
                    break;
            }
        }
    }
}
#endregion
