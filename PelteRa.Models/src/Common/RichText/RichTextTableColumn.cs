/*
 * Holds a table column's width and reads or writes it as the width attribute of a Column element.
 * The width must be finite and not negative. Loading rejects any other value with
 * XmlFileProcessingException, and the setter rejects it with ArgumentException. A column built
 * without XML starts with a width of 0.
 */
using System.Xml.Linq;
using Utilities.DotNet.XML;


namespace PelteRa.Models.Common.RichText
{
    public sealed class RichTextTableColumn
    {
        #region Structural constants

        internal const string TAGNAME = "Column";
        private const string ATTRNAME_WIDTH = "width";

        #endregion


        #region Construction

        public RichTextTableColumn()
        {
        }

        public RichTextTableColumn(XElement sourceElement)
        {
            // Unlike the cell spans, the width has no default here: the attribute must be present.
            double width = sourceElement.MandatoryAttributeDouble(ATTRNAME_WIDTH);

            if (!IsValidWidth(width))
                throw new XmlFileProcessingException($"Invalid column width value: {width}", sourceElement);

            m_width = width;
        }

        #endregion


        #region Properties

        public double Width
        {
            get
            {
                return
                    m_width;
            }
            set
            {
                if (!IsValidWidth(value))
                    throw new ArgumentException($"Invalid column width value: {value}");

                m_width = value;
            }
        }

        #endregion


        #region Methods

        public void SaveTo(XElement targetElement)
        {
            XElement thisTarget = new XElement(TAGNAME);
            targetElement.Add(thisTarget);
            // Written with two decimals in the invariant culture, so 3.14159 is saved as "3.14"
            // with a dot whatever the current culture; precision beyond two decimals is lost on
            // reload.
            thisTarget.SetAttributeValue(ATTRNAME_WIDTH, Width.ToString(
                "F2", System.Globalization.CultureInfo.InvariantCulture));
        }

        #endregion


        #region Implementation

        private static bool IsValidWidth(double width)
        {
            // Zero is accepted; NaN and both infinities are rejected.
            return
                !Double.IsNaN(width) && !Double.IsInfinity(width) && width >= 0;
        }

        #endregion


        #region Data

        double m_width;

        #endregion
    }
}
