using System;
using System.Globalization;
using System.Xml.Linq;
using Utilities.DotNet.XML;

namespace PelteRa.Models.Components.StructuredDocuments.Implementation
{
	/// <summary>
	/// Heading formatting for one level of a structured document configuration.
	/// </summary>
	internal sealed class StructuredDocumentLevelStyle : IStructuredDocumentLevelStyle
	{
		private const string ID_ATTRNAME = "id";
		private const string LEVEL_ATTRNAME = "level";
		private const string FONT_SIZE_ATTRNAME = "font-size";
		private const string BOLD_ATTRNAME = "bold";
		private const string ITALIC_ATTRNAME = "italic";
		private const string UNDERLINE_ATTRNAME = "underline";
		private const string COLOR_ATTRNAME = "color";
		private const string SPACING_BEFORE_ATTRNAME = "spacing-before";
		private const string SPACING_AFTER_ATTRNAME = "spacing-after";

		public Guid UniqueId { get; }
		public int Level { get; }
		public double? FontSize { get; set; }
		public bool? Bold { get; set; }
		public bool? Italic { get; set; }
		public bool? Underline { get; set; }
		public string? Color { get; set; }
		public double? SpacingBefore { get; set; }
		public double? SpacingAfter { get; set; }

		/// <summary>
		/// True when no formatting is set, so the style changes nothing.
		/// </summary>
		internal bool IsEmpty =>
			FontSize == null && Bold == null && Italic == null && Underline == null && string.IsNullOrEmpty(Color) &&
			SpacingBefore == null && SpacingAfter == null;

		internal StructuredDocumentLevelStyle(int level)
			: this(Guid.NewGuid(), level)
		{
		}

		private StructuredDocumentLevelStyle(Guid uniqueId, int level)
		{
			UniqueId = uniqueId;
			Level = level;
		}

		internal static StructuredDocumentLevelStyle LoadFrom(XElement sourceElement)
		{
			return new StructuredDocumentLevelStyle(sourceElement.OptionalAttributeGuid(ID_ATTRNAME) ?? Guid.NewGuid(),
				sourceElement.MandatoryAttributeInt(LEVEL_ATTRNAME))
			{
				FontSize = OptionalDouble(sourceElement, FONT_SIZE_ATTRNAME),
				Bold = sourceElement.OptionalAttributeBool(BOLD_ATTRNAME),
				Italic = sourceElement.OptionalAttributeBool(ITALIC_ATTRNAME),
				Underline = sourceElement.OptionalAttributeBool(UNDERLINE_ATTRNAME),
				Color = sourceElement.OptionalAttribute(COLOR_ATTRNAME),
				SpacingBefore = OptionalDouble(sourceElement, SPACING_BEFORE_ATTRNAME),
				SpacingAfter = OptionalDouble(sourceElement, SPACING_AFTER_ATTRNAME),
			};
		}

		/// <summary>
		/// Writes the level and the values that are set; unset values write no attribute.
		/// </summary>
		internal void SaveTo(XElement targetElement)
		{
			targetElement.SetAttributeValue(ID_ATTRNAME, UniqueId.ToString());
			targetElement.SetAttributeValue(LEVEL_ATTRNAME, Level);
			targetElement.SetAttributeValue(FONT_SIZE_ATTRNAME, FontSize?.ToString("R", CultureInfo.InvariantCulture));
			targetElement.SetAttributeValue(BOLD_ATTRNAME, Bold);
			targetElement.SetAttributeValue(ITALIC_ATTRNAME, Italic);
			targetElement.SetAttributeValue(UNDERLINE_ATTRNAME, Underline);
			targetElement.SetAttributeValue(COLOR_ATTRNAME, string.IsNullOrEmpty(Color) ? null : Color);
			targetElement.SetAttributeValue(SPACING_BEFORE_ATTRNAME, SpacingBefore?.ToString("R", CultureInfo.InvariantCulture));
			targetElement.SetAttributeValue(SPACING_AFTER_ATTRNAME, SpacingAfter?.ToString("R", CultureInfo.InvariantCulture));
		}

		private static double? OptionalDouble(XElement element, string name)
		{
			string? text = element.OptionalAttribute(name);
			return text == null ? null : double.Parse(text, CultureInfo.InvariantCulture);
		}
	}
}
