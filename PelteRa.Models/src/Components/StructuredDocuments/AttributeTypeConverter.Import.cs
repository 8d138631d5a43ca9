using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.RichText;

namespace PelteRa.Models.Components.StructuredDocuments
{
	public static partial class AttributeTypeConverter
	{
		#region Import

		/// <summary>
		/// Imports the neutral form of a value into the target data type.
		/// </summary>
		/// <param name="exported">The exported value</param>
		/// <param name="targetType">The target data type</param>
		/// <param name="row">The row number, for the messages</param>
		/// <param name="warnings">The warnings of the plan</param>
		/// <param name="failures">The values which cannot be converted</param>
		/// <param name="dataLoss">Set when information is lost</param>
		/// <returns>The converted value, or null if it cannot be converted (reset to the default value)</returns>
		private static object? Import(
				ExportedValue				exported,
				EAttributeDataType			targetType,
				int							row,
				List<string>				warnings,
				List<string>				failures,
				ref bool					dataLoss)
		{
			switch (targetType)
			{
				case EAttributeDataType.PlainText:
				case EAttributeDataType.Selection:
					return exported.Text;

				case EAttributeDataType.RichText:
					return exported.Rich ?? ToRichText(exported.Text);

				case EAttributeDataType.Integer:
					{
					double? number = exported.Number ?? ParseNumber(exported.Text);

					if (number == null || number < int.MinValue || number > int.MaxValue)
					{
						failures.Add($"Row {row}: \"{Excerpt(exported.Text)}\" is not an integer.");
						return null;
					}

					// Decimals are rounded away, which loses information.
					if (Math.Round(number.Value) != number.Value)
					{
						dataLoss = true;
					}

					return (int)Math.Round(number.Value);
					}

				case EAttributeDataType.Real:
					{
					double? number = exported.Number ?? ParseNumber(exported.Text);

					if (number == null)
					{
						failures.Add($"Row {row}: \"{Excerpt(exported.Text)}\" is not a number.");
						return null;
					}

					return number.Value;
					}

				case EAttributeDataType.Boolean:
					{
					if (exported.Boolean != null)
					{
						return exported.Boolean.Value;
					}

					if (exported.Number != null)
					{
						return exported.Number.Value != 0;
					}

					switch (exported.Text.ToLowerInvariant())
					{
						case "true" or "yes" or "y" or "1":		return true;
						case "false" or "no" or "n" or "0":		return false;
					}

					failures.Add($"Row {row}: \"{Excerpt(exported.Text)}\" is not a yes/no value.");
					return null;
					}

				case EAttributeDataType.DateTime:
					{
					if (exported.Moment != null)
					{
						return exported.Moment.Value;
					}

					if (DateTimeAttributeFormat.TryParse(exported.Text, out DateTime moment))
					{
						return moment;
					}

					failures.Add($"Row {row}: \"{Excerpt(exported.Text)}\" is not a date.");
					return null;
					}

				default:
					failures.Add($"Row {row}: \"{Excerpt(exported.Text)}\" cannot be converted to {targetType}.");
					return null;
			}
		}

		/// <summary>Builds a rich text holding the text, one paragraph a line.</summary>
		private static RichTextSection ToRichText(string text)
		{
			RichTextSection section = new RichTextSection();

			foreach (string line in text.Split('\n'))
			{
				RichTextParagraph paragraph = new RichTextParagraph();
				paragraph.Contents.Add(new RichTextRun(line.TrimEnd('\r')));
				section.Blocks.Add(paragraph);
			}

			return section;
		}

		#endregion
	}
}
