/*
 * Holds a table row as an ordered list of cells, loaded from and saved to a Row element. Loading
 * accepts only Cell children, keeps them in document order, and throws XmlFileProcessingException
 * on any other child element. Saving appends a Row element, and each cell writes itself into it in
 * list order.
 */
using System.Xml.Linq;
using Utilities.DotNet.Collections;
using Utilities.DotNet.XML;


namespace PelteRa.Models.Common.RichText
{
    public sealed class RichTextTableRow
    {
        #region Structural constants

        internal const string TAGNAME = "Row";

        #endregion


        #region Construction

        public RichTextTableRow()
        {
        }

        public RichTextTableRow(XElement sourceElement)
        {
            // Elements() returns child elements only, so text and comments between cells are not
            // checked.
            foreach (XElement element in sourceElement.Elements())
            {
                if (element.Name.LocalName == RichTextTableCell.TAGNAME)
                {
                    m_cells.Add(new RichTextTableCell(element));
                }
                else
                {
                    throw new XmlFileProcessingException(
                        "Unsupported row content type: " + element.Name.LocalName, element);
                }
            }
        }

        #endregion


        #region Properties

        /// <summary>
        /// Exposes the row's own list, so callers add and remove cells in it directly.
        /// </summary>
        public IListEx<RichTextTableCell> Cells =>
            m_cells;

        #endregion


        #region Methods

        /// <summary>
        /// Compaction is passed on to each cell's block container.
        /// </summary>
        public void CompactContents()
        {
            foreach (RichTextTableCell cell in m_cells)
            {
                cell.CompactContents();
            }
        }

        public void SaveTo(XElement targetElement)
        {
            XElement thisTarget = new XElement(TAGNAME);
            targetElement.Add(thisTarget);

            foreach (RichTextTableCell cell in m_cells)
            {
                cell.SaveTo(thisTarget);
            }
        }

        #endregion


        #region Data

        private readonly ListEx<RichTextTableCell> m_cells =
            new ListEx<RichTextTableCell>();

        #endregion
    }
}
