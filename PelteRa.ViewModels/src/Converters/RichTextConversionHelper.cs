namespace PelteRa.ViewModels.Converters
{
    using System.Windows;
    using System.Windows.Documents;
    using System.Windows.Media;

    internal static class RichTextConversionHelper
    {
        /// <summary>
        /// The converter divides font sizes by this value, so a font size factor of 1 is this
        /// size.
        /// </summary>
        internal const double DEFAULT_FONT_SIZE = 12;
        internal const string DEFAULT_FONT_FAMILY = "Segoe UI";

        /// <summary>
        /// Both load paths start from this document so that unset properties resolve to the same
        /// defaults.
        /// </summary>
        internal static FlowDocument CreateBaseFlowDocument()
        {
            return new FlowDocument
            {
                FontSize = DEFAULT_FONT_SIZE,
                FontFamily = new FontFamily(DEFAULT_FONT_FAMILY),
                TextAlignment = TextAlignment.Left,
            };
        }
    }
}
