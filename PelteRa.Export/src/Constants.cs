/*
 * Holds the shared tag strings, embedded resource names and page layout numbers used for export,
 * and loads the empty-document template text into EmptyDocumentDdl. If that resource is missing,
 * it shows a message box and sets the property to an empty string.
 */
using System;
using System.IO;
using System.Windows;


namespace PelteRa.Export
{
    public static class Constants
    {
        #region Tag Constants

        public const string TABLE_REPORT_TAG  = "#TESTREPORT#";
        public const string DOCUMENT_TITLE_TAG   = "#DOCUMENTTITLE#";

        #endregion // Tag Constants

        #region Resource Constants

        public const string DEFAULT_TEMPLATE_RESOURCE = "PelteRa.Export.Resources.DefaultTemplate.mdddl";
        public const string EMPTY_TEMPLATE_RESOURCE = "PelteRa.Export.Resources.EmptyDocument.mdddl";

        #endregion // Resource Constants

        #region Page Layout Constants

        public const double DEFAULT_PAGE_CONTENT_WIDTH = 19;
        public const double DEFAULT_NAN_COLUMN_WIDTH = 100;

        #endregion // Page Layout Constants

        #region Document Templates

        public static string EmptyDocumentDdl { get; }

        /// <summary>
        /// Runs once, before the first read of EmptyDocumentDdl. The const fields above are inlined
        /// at compile time, so reading them never triggers this constructor.
        /// </summary>
        static Constants()
        {
            using (Stream stream = typeof(Constants).Assembly.GetManifestResourceStream(Constants.EMPTY_TEMPLATE_RESOURCE))
            {
                if (stream == null)
                {
                    MessageBox.Show("Resource 'PelteRa.Export.Resources.EmptyDocument.mdddl' not found.");
                    EmptyDocumentDdl = String.Empty;
                    return;
                }

                using (var stdReader = new StreamReader(stream))
                {
                    EmptyDocumentDdl = stdReader.ReadToEnd();
                }
            }
        }

        #endregion // Document Templates
    }
}
