/*
 * Intercepts pasting into WPF rich text so that whatever arrives is rebuilt through the
 * application's RichTextSection model before it reaches the editor. FilterPastedData picks the
 * first available source format in a fixed order and converts it to a FlowDocument. That document
 * is run through FlowDocumentToRichTextConverter with font sizes removed, rendered back to a
 * FlowDocument, and saved as a XamlPackage stream. The pasted data object is then replaced by one
 * that holds only that package. When the chosen format's data does not come back as the expected
 * string or stream, the paste command is cancelled instead of trying a later format.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Xml.Linq;
using PelteRa.Models.Common.RichText;
using PelteRa.ViewModels.Converters;

namespace PelteRa.ViewModels.Common.RichText
{
    public static class RichTextPasteFilter
    {
        /// <summary>
        /// Clipboard format name for the application's own rich text; it is checked first, so
        /// internal copies are rebuilt directly from the section model.
        /// </summary>
        private const string RichTextDataFormat = "PelteRa.RichText";

        public static void FilterPastedData(DataObjectPastingEventArgs e)
        {
            Stream stream = null;
            // Passing true for autoConvert also accepts data the data object can convert to that
            // format; the first match wins, in the order custom format, XAML package, RTF, then
            // XAML.
            if (e.DataObject.GetDataPresent(RichTextDataFormat, true))
            {
                stream = ReplaceRichText(e);
            }
            else if (e.DataObject.GetDataPresent(DataFormats.XamlPackage, true))
            {
                stream = ReplaceXamlPackage(e);
            }
            else if (e.DataObject.GetDataPresent(DataFormats.Rtf, true))
            {
                stream = ReplaceRtf(e);
            }
            else if (e.DataObject.GetDataPresent(DataFormats.Xaml, true))
            {
                stream = ReplaceXaml(e);
            }
            // A null stream means either that no supported format was present, which leaves the
            // paste untouched, or that the command was already cancelled.
            if (stream != null)
            {
                // The new data object carries only the filtered XamlPackage, so the editor cannot
                // pick up any of the original formats.
                e.DataObject = new DataObject(DataFormats.XamlPackage, stream);
            }
        }

        /// <summary>
        /// The clipboard string must parse as XML whose root is named "PelteRa.RichText". Any
        /// other content, or a load that fails, cancels the paste rather than falling back to
        /// another format.
        /// </summary>
        private static Stream ReplaceRichText(DataObjectPastingEventArgs e)
        {
            var richText = e.DataObject.GetData(RichTextDataFormat, true) as string;
            if (richText != null)
            {
                var xml = XElement.Parse(richText);
                // Only failures while building the section and converting it are caught below;
                // parsing happens before the try.
                if (xml.Name == "PelteRa.RichText")
                {
                    try
                    {
                        return RichTextToXamlPackage(new RichTextSection(xml));
                    }
                    catch
                    {
                        // not able to load from clipboard, do not paste
                    }
                }
            }
            e.CancelCommand();
            return null;
        }

        private static Stream ReplaceXamlPackage(DataObjectPastingEventArgs e)
        {
            var xamlPackage = e.DataObject.GetData(DataFormats.XamlPackage, true) as Stream;
            if (xamlPackage != null)
            {
                return FilterXamlPackage(xamlPackage);
            }
            e.CancelCommand();
            return null;
        }

        private static Stream FilterXamlPackage(Stream xamlPackage)
        {
            // create destination document
            var flowDocument = RichTextConversionHelper.CreateBaseFlowDocument();

            // load destination document from source
            var range = new TextRange(flowDocument.ContentStart, flowDocument.ContentEnd);
            // Loading through a range that spans the whole base document replaces its content with
            // the pasted package.
            range.Load(xamlPackage, DataFormats.XamlPackage);

            // convert back to flow document
            return FilterFlowDocument(flowDocument, FlowDocumentToRichTextConverter.EFilterMode.RemoveFontSize);
        }

        private static Stream ReplaceXaml(DataObjectPastingEventArgs e)
        {
            var xaml = e.DataObject.GetData(DataFormats.Xaml, true) as string;
            if (xaml != null)
            {
                return FilterXaml(xaml);
            }
            e.CancelCommand();
            return null;
        }

        private static Stream FilterXaml(string xaml)
        {
            // create destination document
            var flowDocument = RichTextConversionHelper.CreateBaseFlowDocument();
            var range = new TextRange(flowDocument.ContentStart, flowDocument.ContentEnd);

            // The XAML text is encoded as UTF-8 bytes for TextRange.Load; this stream is needed
            // only for the load, because the returned package is a separate stream.
            using (var memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(xaml)))
            {
                range.Load(memoryStream, DataFormats.Xaml);
                return FilterFlowDocument(flowDocument, FlowDocumentToRichTextConverter.EFilterMode.RemoveFontSize);
            }
        }

        private static Stream ReplaceRtf(DataObjectPastingEventArgs e)
        {
            var rtf = e.DataObject.GetData(DataFormats.Rtf, true) as string;
            if (rtf != null)
            {
                return FilterRtf(rtf);
            }
            e.CancelCommand();
            return null;
        }

        private static Stream FilterRtf(string rtf)
        {
            // create destination document
            var flowDocument = RichTextConversionHelper.CreateBaseFlowDocument();
            var range = new TextRange(flowDocument.ContentStart, flowDocument.ContentEnd);

            // Ensure all non-ascii characters are escaped
            // (WPF does this automatically by default, but we want to confirm that it's actually working)
            using (var memoryStream = new MemoryStream(Encoding.ASCII.GetBytes(EscapeNonAscii(rtf))))
            {
                // EscapeNonAscii leaves only characters below 128, so the ASCII encoding above
                // loses nothing before the RTF parser reads it.
                range.Load(memoryStream, DataFormats.Rtf);
                return FilterFlowDocument(flowDocument, FlowDocumentToRichTextConverter.EFilterMode.RemoveFontSize);
            }
        }

        /// <summary>
        /// Escapes non-ascii characters found in rtf, as per spec: https://www.biblioscape.com/rtf15_spec.htm#Heading9
        /// </summary>
        internal static string EscapeNonAscii(string rtf)
        {
            var stringBuilder = new StringBuilder(rtf.Length);
            foreach (var character in rtf)
            {
                if (character < 128)
                {
                    stringBuilder.Append(character);
                }
                else if (character <= 255)
                {
                    // escape 8 bit characters with form \'XX
                    stringBuilder.Append(@"\'").Append(((int)character).ToString("x2"));
                }
                else
                {
                    // escape 16 bit characters with form \uNN? (? is a replacement character for old non-unicode readers)
                    stringBuilder.Append(@"\u").Append((short)character).Append('?');
                }
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Filters in the section model and renders the result again, so every other format ends up
        /// in the same XamlPackage shape as a paste in the custom format.
        /// </summary>
        private static Stream FilterFlowDocument(FlowDocument flowDoc, FlowDocumentToRichTextConverter.EFilterMode filterMode)
        {
            // convert back to flow document
            var filteredRichText = FlowDocumentToRichTextConverter.Convert(flowDoc, filterMode);
            return RichTextToXamlPackage(filteredRichText);
        }

        /// <summary>
        /// The MemoryStream is returned open because the replacement data object reads it after
        /// this method has returned.
        /// </summary>
        private static Stream RichTextToXamlPackage(RichTextSection richText)
        {
            var convertedFlowDocument = RichTextToFlowDocumentConverter.ConvertToFlowDocument(richText);
            var convertedRange = new TextRange(convertedFlowDocument.ContentStart, convertedFlowDocument.ContentEnd);
            var memoryStream = new MemoryStream();
            convertedRange.Save(memoryStream, DataFormats.XamlPackage);
            return memoryStream;
        }
    }
}
