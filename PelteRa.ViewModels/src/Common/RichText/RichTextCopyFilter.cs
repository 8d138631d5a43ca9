/*
 * Adds a custom clipboard entry to a copy operation, holding the copied rich content in the
 * application's own rich-text form. FilterCopiedData first looks for a XAML package and then for
 * plain XAML. It loads whichever it finds into a fresh flow document through a TextRange and
 * converts that document to a RichTextSection with no filtering. It then saves the section into an
 * XElement and stores that element's text under a custom format on the same data object. If
 * neither format is present, or the conversion yields null, nothing is added.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Xml.Linq;
using PelteRa.Models.Common.RichText;
using PelteRa.ViewModels.Converters;

namespace PelteRa.ViewModels.Common.RichText;

/// <summary>
/// Handles the <see cref="DataObject.CopyingEvent"/> on a text box in order to add
/// a custom data entry to the clipboard that allows rich text paste operations onto
/// other instances of the text box.
/// </summary>
public static class RichTextCopyFilter
{
    public static void FilterCopiedData(DataObjectCopyingEventArgs e)
    {
        RichTextSection richText = null;

        // The XAML package is tried first, and at most one of the two branches runs; passing true
        // lets formats the data object can convert to count as present.
        if (e.DataObject.GetDataPresent(DataFormats.XamlPackage, true))
            richText = XamlPackageToRichText(e.DataObject.GetData(DataFormats.XamlPackage, true) as Stream);

        else if (e.DataObject.GetDataPresent(DataFormats.Xaml, true))
            richText = XamlToRichText(e.DataObject.GetData(DataFormats.Xaml, true) as string);

        // Returning here leaves the data object exactly as the copy produced it, so the standard
        // formats are still pasted.
        if (richText == null)
            return;

        var document = new XElement("PelteRa.RichText");
        richText.SaveTo(document);
        var content = document.ToString();
        // The format key is the same string as the root element name, and the formats already on
        // the data object stay alongside it.
        e.DataObject.SetData("PelteRa.RichText", content);
    }

    private static RichTextSection XamlPackageToRichText(Stream xamlPackage)
    {
        var flowDocument = RichTextConversionHelper.CreateBaseFlowDocument();
        var contentRange = new TextRange(flowDocument.ContentStart, flowDocument.ContentEnd);
        contentRange.Load(xamlPackage, DataFormats.XamlPackage);
        return FlowDocumentToRichTextConverter.Convert(flowDocument, FlowDocumentToRichTextConverter.EFilterMode.None);
    }

    private static RichTextSection XamlToRichText(string xaml)
    {
        var flowDocument = RichTextConversionHelper.CreateBaseFlowDocument();
        var contentRange = new TextRange(flowDocument.ContentStart, flowDocument.ContentEnd);

        // TextRange.Load reads only from a stream, so the XAML string is wrapped as UTF-8 bytes in
        // a memory stream that is disposed when the method ends.
        using var xamlStream = new MemoryStream(Encoding.UTF8.GetBytes(xaml));
        contentRange.Load(xamlStream, DataFormats.Xaml);
        return FlowDocumentToRichTextConverter.Convert(flowDocument, FlowDocumentToRichTextConverter.EFilterMode.None);
    }
}
