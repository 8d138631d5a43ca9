/*
 * Renders a WPF FlowDocument as an indented plain-text tree with one line per element, for
 * inspecting document structure. Dump starts a recursive walk at depth zero. DumpElement writes a
 * "- TypeName" line indented two spaces per level, then recurses into the element's blocks,
 * inlines, row groups, rows, cells or list items. Every line is appended to the single
 * StringBuilder passed down the recursion. For most element kinds, GetProperties adds a bracketed
 * list of the dependency properties set locally on that element, with text decorations turned into
 * readable names.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Documents;

namespace PelteRa.ViewModels.Converters;

internal static class FlowDocumentDump
{
    // --------------------------------------------------------------------------------------------
    #region Methods

    // ----------------------------------------------------------------------------------------
    public static String Dump(FlowDocument doc)
    {
        // One builder is shared by the whole recursion, so lines come out in document order, with
        // each parent's line ahead of its children's lines.
        var sb = new StringBuilder();

        DumpElement(doc, sb, 0);

        return sb.ToString();
    }

    // ----------------------------------------------------------------------------------------
    private static void DumpElement(Object element, StringBuilder sb, Int32 indent)
    {
        // The indent grows by two spaces per level: a Run inside a Paragraph inside the
        // FlowDocument is at depth 2 and gets four spaces before "- Run".
        var prefix = new System.String(' ', indent * 2);

        // Case order matters for derived types: Bold, Italic, Underline and Hyperlink derive from
        // Span, so they reach the Span case and print as "Span" with whatever properties are set
        // locally on them.
        switch (element)
        {
            case FlowDocument flowDocument:
                sb.AppendLine($"{ prefix }- FlowDocument");

                foreach (var block in flowDocument.Blocks)
                {
                    DumpElement(block, sb, indent + 1);
                }

                break;

            case Paragraph paragraph:
                sb.AppendLine($"{ prefix }- Paragraph{ GetProperties(paragraph) }");

                foreach (var inline in paragraph.Inlines)
                {
                    DumpElement(inline, sb, indent + 1);
                }

                break;

            case Section section:
                sb.AppendLine($"{ prefix }- Section{ GetProperties(section) }");

                foreach (var block in section.Blocks)
                {
                    DumpElement(block, sb, indent + 1);
                }

                break;

            // Only row groups are walked, so table columns never appear in the output.
            case Table table:
                sb.AppendLine($"{ prefix }- Table{ GetProperties(table) }");

                foreach (var rowGroup in table.RowGroups)
                {
                    DumpElement(rowGroup, sb, indent + 1);
                }

                break;

            // Row groups and rows print no properties, only their children.
            case TableRowGroup rowGroup:
                sb.AppendLine($"{ prefix }- TableRowGroup");

                foreach (var row in rowGroup.Rows)
                {
                    DumpElement(row, sb, indent + 1);
                }

                break;

            case TableRow row:
                sb.AppendLine($"{ prefix }- TableRow");

                foreach (var cell in row.Cells)
                {
                    DumpElement(cell, sb, indent + 1);
                }

                break;

            case TableCell cell:
                sb.AppendLine($"{ prefix }- TableCell{ GetProperties(cell) }");

                foreach (var block in cell.Blocks)
                {
                    DumpElement(block, sb, indent + 1);
                }

                break;

            case List list:
                sb.AppendLine($"{ prefix }- List{ GetProperties(list) }");

                foreach (var listItem in list.ListItems)
                {
                    DumpElement(listItem, sb, indent + 1);
                }

                break;

            case ListItem listItem:
                sb.AppendLine($"{ prefix }- ListItem{ GetProperties(listItem) }");

                foreach (var block in listItem.Blocks)
                {
                    DumpElement(block, sb, indent + 1);
                }

                break;

            case Run run:
                // For example, a Run with text Hi and a locally set FontWeight of Bold prints as -
                // Run [FontWeight: Bold]: "Hi". The text is already printed here, which is why
                // GetPropertyDescription skips Run.TextProperty.
                sb.AppendLine($"{ prefix }- Run{ GetProperties(run) }: \"{ run.Text }\"");
                break;

            case Span span:
                sb.AppendLine($"{ prefix }- Span{ GetProperties(span) }");

                foreach (var inline in span.Inlines)
                {
                    DumpElement(inline, sb, indent + 1);
                }

                break;

            case LineBreak:
                sb.AppendLine($"{ prefix }- LineBreak");
                break;

            // Any other element, such as a Figure, Floater or UI container, prints only its type
            // name, with no properties and no children.
            default:
                sb.AppendLine($"{ prefix }- { element.GetType().Name }");
                break;
        }
    }

    // ----------------------------------------------------------------------------------------
    private static String GetProperties(DependencyObject depObj)
    {
        var properties = new List<String>();

        GetStyle(depObj, properties);

        return FormatStyle(properties);
    }

    // ----------------------------------------------------------------------------------------
    private static String FormatStyle(List<String> properties)
    {
        // An element with no reportable local values gets no brackets, so its line ends right
        // after the type name.
        if (properties.Count == 0)
        {
            return System.String.Empty;
        }

        // Two entries give " [FontSize: 14, FontWeight: Bold]", where the leading space separates
        // the list from the type name.
        return " [" + System.String.Join(", ", properties) + "]";
    }

    // ----------------------------------------------------------------------------------------
    private static void GetStyle(DependencyObject depObj, List<String> properties)
    {
        // Only values set locally on this element are enumerated; inherited values, style setters
        // and defaults are not listed.
        var localEnumerator = depObj.GetLocalValueEnumerator();

        while (localEnumerator.MoveNext())
        {
            var description = GetPropertyDescription(localEnumerator.Current);

            // A null description marks an entry that is deliberately left out.
            if (description is not null)
            {
                properties.Add(description);
            }
        }
    }

    // ----------------------------------------------------------------------------------------
    private static String GetPropertyDescription(LocalValueEntry value)
    {
        if (ReferenceEquals(value.Property, Run.TextProperty))
        {
            return null;
        }

        if (ReferenceEquals(value.Property, Inline.TextDecorationsProperty))
        {
            // Each predefined decoration collection is checked by its first element, and matching
            // names are joined with a pipe; Underline plus Strikethrough gives "TextDecorations:
            // Underline|Strikethrough".
            if (value.Value is TextDecorationCollection textDecorations)
            {
                var decorations = new List<String>();

                if (textDecorations.Contains(TextDecorations.Underline[0]))
                {
                    decorations.Add("Underline");
                }

                if (textDecorations.Contains(TextDecorations.OverLine[0]))
                {
                    decorations.Add("OverLine");
                }

                if (textDecorations.Contains(TextDecorations.Baseline[0]))
                {
                    decorations.Add("Baseline");
                }

                if (textDecorations.Contains(TextDecorations.Strikethrough[0]))
                {
                    decorations.Add("Strikethrough");
                }

                if (decorations.Count > 0)
                {
                    return "TextDecorations: " + System.String.Join("|", decorations);
                }

                // A decoration collection that matches none of the four names is left out rather
                // than printed as a raw object.
                return null;
            }
        }

        // Every other entry is printed as the property name and the value's ToString text. This
        // includes a TextDecorations value that is not a TextDecorationCollection.
        return $"{ value.Property.Name }: { value.Value }";
    }

    #endregion
}
