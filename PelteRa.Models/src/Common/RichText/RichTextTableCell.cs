/*
 * Represents one table cell: a block container with a block style that spans a number of columns
 * and rows. Spans default to 1 and must lie between 1 and Int32.MaxValue. A value out of range
 * raises XmlFileProcessingException on load and ArgumentException from the setters. SaveTo appends
 * a Cell element and writes a span only when it exceeds 1, so a default cell has no span
 * attributes and loads back with both spans at 1.
 */
using System.Xml.Linq;
using Utilities.DotNet.Collections;
using Utilities.DotNet.XML;


namespace PelteRa.Models.Common.RichText
{
    public sealed class RichTextTableCell : RichTextBlockStyleDef, IRichTextBlockContainer
    {
        #region Structural constants

        internal const string TAGNAME = "Cell";

        private const string ATTRNAME_COLUMN_SPAN = "colSpan";
        private const string ATTRNAME_ROW_SPAN = "rowSpan";

        #endregion


        #region Construction

        public RichTextTableCell()
        {
            // Starts with an empty block container and the field defaults of 1 for both spans.
            m_container = new RichTextBlockContainer();
        }

        public RichTextTableCell(XElement sourceElement) :
            base(sourceElement)
        {
            // A missing attribute yields 1, the value SaveTo leaves out.
            uint columnSpan = sourceElement.OptionalAttributeUInt(ATTRNAME_COLUMN_SPAN, 1);
            uint rowSpan = sourceElement.OptionalAttributeUInt(ATTRNAME_ROW_SPAN, 1);

            // Example: colSpan="0" reads as 0, fails IsValidSpan and stops the load.
            if (!IsValidSpan(columnSpan))
                throw new XmlFileProcessingException($"Invalid column span value: {columnSpan}", sourceElement);

            if (!IsValidSpan(rowSpan))
                throw new XmlFileProcessingException($"Invalid row span value: {rowSpan}", sourceElement);

            m_columnSpan = columnSpan;
            m_rowSpan = rowSpan;
            // The block contents are read from the same Cell element that holds the span and style
            // attributes.
            m_container = new RichTextBlockContainer(sourceElement);
        }

        #endregion


        #region Properties

        public uint ColumnSpan
        {
            get
            {
                return
                    m_columnSpan;
            }
            set
            {
                if (!IsValidSpan(value))
                    throw new ArgumentException($"Invalid column span value: {value}");

                m_columnSpan = value;
            }
        }

        public uint RowSpan
        {
            get
            {
                return
                    m_rowSpan;
            }
            set
            {
                if (!IsValidSpan(value))
                    throw new ArgumentException($"Invalid row span value: {value}");

                m_rowSpan = value;
            }
        }

        public IListEx<IRichTextBlock> Blocks =>
            m_container.Blocks;

        #endregion


        #region Methods

        public void CompactContents()
        {
            m_container.CompactContents();
        }

        public void SaveTo(XElement targetElement)
        {
            XElement thisTarget = new XElement(TAGNAME);
            targetElement.Add(thisTarget);

            // Spans of 1 are omitted and restored by the load default.
            if (ColumnSpan > 1)
                thisTarget.SetAttributeValue(ATTRNAME_COLUMN_SPAN, ColumnSpan);

            if (RowSpan > 1)
                thisTarget.SetAttributeValue(ATTRNAME_ROW_SPAN, RowSpan);

            // Style attributes are written before the block contents are added as children.
            SaveStyleTo(thisTarget);
            m_container.SaveContentsTo(thisTarget);
        }

        #endregion


        #region Implementation

        /// <summary>
        /// The upper bound keeps a span within the range of a signed 32-bit int, so 2147483648 is
        /// rejected.
        /// </summary>
        private static bool IsValidSpan(uint span)
        {
            return
                span >= 1 && span <= Int32.MaxValue;
        }

        #endregion


        #region Data

        /// <summary>
        /// These defaults matter only for the parameterless constructor; the XML constructor
        /// assigns both fields.
        /// </summary>
        uint m_columnSpan = 1;
        uint m_rowSpan = 1;

        private readonly RichTextBlockContainer m_container;

        #endregion
    }
}
