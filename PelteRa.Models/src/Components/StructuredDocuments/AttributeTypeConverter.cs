using System.Globalization;
using PelteRa.Models.Common.Attributes.Computed;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.Models.Common.Attributes.Values;
using PelteRa.Models.Common.Elements;
using PelteRa.Models.Common.RichText;
using PelteRa.Models.Components.StructuredDocuments.Items;

namespace PelteRa.Models.Components.StructuredDocuments
{
	/// <summary>
	/// Analyses, and performs, the conversion of an attribute to another data type.
	///
	/// <para>
	/// A value that cannot be converted is NOT lost but reset to the default value
	/// of the target type, a computed attribute is replaced by its current result,
	/// and every data loss or data reset is announced before the conversion takes
	/// place (see <see cref="AttributeConversionPlan"/>).
	/// </para>
	/// </summary>
	public static partial class AttributeTypeConverter
	{
		private const int MAX_REPORTED_FAILURES		= 10;
		private const int CHOICE_COUNT_WARNING_THRESHOLD = 30;

		/// <summary>The exported form of a single value.</summary>
		private readonly struct ExportedValue
		{
			public string					Text					{ get; init; }
			public double?					Number					{ get; init; }
			public bool?					Boolean					{ get; init; }
			public DateTime?				Moment					{ get; init; }
			public RichTextSection?			Rich					{ get; init; }
			public bool						IsEmpty					{ get; init; }
			public bool						NonPlainRichContent		{ get; init; }
		}

		#region Generic helper methods

		/// <summary>Tells whether any value, other than the default one, is set.</summary>
		/// <param name="document">The document to inspect</param>
		/// <param name="definition">The attribute definition</param>
		/// <returns>True if at least one value is meaningful</returns>
		public static bool HasData(IStructuredDocument document, IAttributeDefinition definition)
		{
			return document.Items
					.Select(item => item.AttributeValues.FirstOrDefault(av => av.Definition == definition))
					.Where(value => value != null && !IsDefaultValue(value))
					.Any();
		}

		/// <summary>
		/// Computes the plan of a conversion, without modifying anything.
		/// </summary>
		/// <param name="document">The data whose values would be converted</param>
		/// <param name="definition">The definition which would be converted</param>
		/// <param name="targetType">The target data type</param>
		/// <returns>The impact analysis of the conversion</returns>
		public static AttributeConversionPlan Plan(
				IStructuredDocument			document,
				IAttributeDefinition		definition,
				EAttributeDataType			targetType)
		{
			List<string>				warnings		= new List<string>();
			Dictionary<Guid, object?>	converted		= new Dictionary<Guid, object?>();
			List<string>				failures		= new List<string>();
			int							totalValues		= 0;
			bool						dataLoss		= false;
			int							rowIndex		= 0;

			IReadOnlyList<string> derivedChoices = System.Array.Empty<string>();

			// Returns before any value is exported, so the plan has no converted values, no totals
			// and no choices; the verdict depends only on whether any non-default value exists.
			if (targetType == EAttributeDataType.Computed)
			{
				// A formula has to be defined by hand: it cannot be derived from the data.
				bool hasData = HasData(document, definition);

				if (hasData)
				{
					warnings.Add("Computed attributes derive their value from an expression: ALL stored values of this attribute will be discarded.");
				}

				return new AttributeConversionPlan
				{
					TargetType		= targetType,
					Verdict			= hasData ? EAttributeConversionVerdict.Blocked : EAttributeConversionVerdict.Clean,
					Warnings		= warnings,
				};
			}

			// Converting away from a computed attribute is always lossy, even when every value
			// converts, because the expression itself cannot be kept.
			if (definition.Type == EAttributeDataType.Computed)
			{
				// The expression is discarded: the currently computed results are frozen as stored values.
				dataLoss = true;

				warnings.Add("The expression is discarded: the currently computed results are frozen into stored values.");
			}

			foreach (IStructuredDocumentItem item in document.Items)
			{
				rowIndex++;

				IAttributeValue? value = item.AttributeValues.FirstOrDefault(av => av.Definition == definition);

				if (value == null)
				{
					continue;
				}

				ExportedValue exported = Export(value, item, warnings, rowIndex);

				if (exported.IsEmpty)
				{
					// Empty values are recorded as null so FillValues skips them and the new
					// attribute keeps its default; they are not counted in totalValues.
					converted[GetItemId(item)] = null;
					continue;
				}

				totalValues++;

				// Formatting or other non-plain rich content survives only when the target is rich
				// text; every other target keeps just the extracted text, which marks the plan as
				// lossy.
				if (exported.NonPlainRichContent && targetType != EAttributeDataType.RichText)
				{
					dataLoss = true;
				}

				object? newValue = Import(exported, targetType, rowIndex, warnings, failures, ref dataLoss);

				converted[GetItemId(item)] = newValue;
			}

			IReadOnlyList<string> choices = System.Array.Empty<string>();

			if (targetType == EAttributeDataType.Selection)
			{
				// Every distinct value maps to a possible choice of the selection.
				choices = converted.Values
						.OfType<string>()
						.Where(s => s.Length > 0)
						.Distinct(StringComparer.Ordinal)
						.OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
						.ToList();

				if (choices.Count > CHOICE_COUNT_WARNING_THRESHOLD)
				{
					warnings.Add($"The data produces {choices.Count} distinct choices — consider whether a selection is the right type for this attribute.");
				}

				derivedChoices = choices;
			}

			if (failures.Count > 0)
			{
				// Inserted at the front so the reset summary comes before the warnings gathered
				// during export and import; totalValues counts only non-empty values, so empty
				// rows never appear in "x of y".
				warnings.Insert(0, $"{failures.Count} of {totalValues} values cannot be converted and will be RESET to the default value:");

				warnings.InsertRange(1, failures.Take(MAX_REPORTED_FAILURES));

				if (failures.Count > MAX_REPORTED_FAILURES)
				{
					// The failure header sits at index 0 and up to MAX_REPORTED_FAILURES (10)
					// failure lines follow at 1..10, so the overflow note goes to index 11, right
					// after them and before the earlier warnings. Example: 14 failures gives
					// header, 10 lines, then "… and 4 more.".
					warnings.Insert(11, $"… and {failures.Count - MAX_REPORTED_FAILURES} more.");
				}
			}

			// A reset outranks a loss: any failure gives Partial even when dataLoss is also set,
			// and only when neither happened is the conversion Clean.
			EAttributeConversionVerdict verdict = failures.Count > 0	? EAttributeConversionVerdict.Partial
																		: dataLoss ? EAttributeConversionVerdict.Lossy
																		: EAttributeConversionVerdict.Clean;

			return new AttributeConversionPlan
			{
					TargetType			= targetType,
					Verdict				= verdict,
					Warnings			= warnings,
					TotalValues			= totalValues,
					FailedValues		= failures.Count,
					DerivedChoices		= derivedChoices,
					ConvertedValues		= converted,
			};
		}

		/// <summary>
		/// Creates the new attribute definition of a conversion.
		///
		/// <para>
		/// The definition is standalone: it is NOT attached to the owner type (the caller does that
		/// once every data conversion succeeded).
		/// </para>
		/// </summary>
		/// <param name="ownerType">The type owning the attribute definition</param>
		/// <param name="oldDefinition">The definition being converted</param>
		/// <param name="plan">The conversion plan</param>
		/// <returns>The standalone new definition</returns>
		public static IAttributeDefinition CreateConvertedDefinition(
				IElementType				ownerType,
				IAttributeDefinition		oldDefinition,
				AttributeConversionPlan		plan)
		{
			IAttributeDefinition newDefinition = ownerType.CreateAttributeDefinition(
					oldDefinition.Name,
					plan.TargetType,
					oldDefinition.Description);

			// Choices are added only when the plan derived some, so a selection target with no
			// textual values gets a definition with no choices.
			if (newDefinition is ISelectionAttributeDefinition selectionDefinition && plan.DerivedChoices.Count > 0)
			{
				foreach (string choice in plan.DerivedChoices)
				{
					selectionDefinition.DatatypeConfig.AddChoice(selectionDefinition.DatatypeConfig.CreateChoice(choice, null));
				}
			}

			// The AutoId setting is carried over only to the text targets; every other target type
			// keeps whatever the new definition was created with.
			if (plan.TargetType == EAttributeDataType.PlainText || plan.TargetType == EAttributeDataType.RichText)
			{
				newDefinition.AutoId = oldDefinition.AutoId;
			}

			return newDefinition;
		}

		/// <summary>
		/// Fills the values of the new attribute definition, from the converted data of a plan.
		/// </summary>
		/// <param name="document">The data to fill</param>
		/// <param name="newDefinition">The standalone new definition</param>
		/// <param name="plan">The conversion plan</param>
		public static void FillValues(IStructuredDocument document, IAttributeDefinition newDefinition, AttributeConversionPlan plan)
		{
			foreach (IStructuredDocumentItem item in document.Items)
			{
				// Rows missing from the plan, or planned as null, are skipped, leaving the new
				// value at its default.
				if (!plan.ConvertedValues.TryGetValue(GetItemId(item), out object? converted) || converted == null)
				{
					continue;
				}

				// The value is matched against the new definition, so the item has to carry a
				// value for it already; when none is found, or the converted object does not match
				// the value's type, no case applies and nothing is written.
				IAttributeValue? value = item.AttributeValues.FirstOrDefault(av => av.Definition == newDefinition);

				switch (value)
				{
					case IPlainTextAttributeValue plainText when converted is string text:
						plainText.Value = text;
						break;
					case IRichTextAttributeValue richText when converted is RichTextSection rich:
						richText.Value = rich;
						break;
					case IIntegerAttributeValue integer when converted is int i:
						integer.Value = i;
						break;
					case IRealAttributeValue real when converted is double d:
						real.Value = d;
						break;
					case IBooleanAttributeValue boolean when converted is bool b:
						boolean.Value = b;
						break;
					case IDateTimeAttributeValue dateTime when converted is DateTime moment:
						dateTime.Value = moment;
						break;
					case ISelectionAttributeValue selection when converted is string choiceName:
						// Ordinal lookup, matching the case-sensitive Distinct used to build the
						// choices in Plan; when no choice has that name the value stays unset.
						ISelectionChoice? choice = selection.Definition.DatatypeConfig.AvailableChoices
																		.FirstOrDefault(c => string.Equals(c.Name, choiceName, StringComparison.Ordinal));

						if (choice != null)
						{
							selection.Value = selection.Definition.CreateValue(choice);
						}

						break;
				}
			}
		}

		#endregion
		#region Helper methods

		private static Guid GetItemId(IStructuredDocumentItem item)
		{
			return item.UniqueId;
		}

		/// <summary>
		/// Tells whether a value is the default value of its data type.
		/// </summary>
		private static bool IsDefaultValue(IAttributeValue value)
		{
			switch (value)
			{
				// A plain text counts as default when it is empty or still equals its initial
				// value.
				case IPlainTextAttributeValue plainText:			return plainText.Value.Length == 0 || plainText.Value == plainText.InitialValue;
				case IRichTextAttributeValue richText:				return RichTextPlainText.GetText(richText.Value).Length == 0 && !RichTextPlainText.HasNonPlainContent(richText.Value);
				case IIntegerAttributeValue integer:				return integer.Value == integer.InitialValue;
				case IRealAttributeValue real:						return real.Value.Equals(real.InitialValue);
				case IBooleanAttributeValue boolean:				return boolean.Value == boolean.InitialValue;
				case IDateTimeAttributeValue dateTime:				return dateTime.Value == dateTime.InitialValue;
				// Selections are compared by their joined choice names, so the same choices in a
				// different order do not count as default.
				case ISelectionAttributeValue selection:			return SelectedNames(selection.Value) == SelectedNames(selection.InitialValue);
				// Computed values are never counted as data, so converting a computed attribute to
				// Computed is always Clean.
				case IComputedAttributeValue:						return true;
				default:											return true;
			}
		}

		private static string SelectedNames(ISelectionValue? value)
		{
			return string.Join(", ", value?.SelectedChoices.Select(c => c.Name) ?? System.Array.Empty<string>());
		}

		/// <summary>
		/// Exports the value of an attribute to its neutral form.
		/// Computed attributes are evaluated right here (an error yields an empty value and a warning).
		/// </summary>
		private static ExportedValue Export(IAttributeValue value, IStructuredDocumentItem item, List<string> warnings, int row)
		{
			switch (value)
			{
				case IPlainTextAttributeValue plainText:
					return new ExportedValue
					{
							Text		= plainText.Value.Trim(),
							IsEmpty		= plainText.Value.Trim().Length == 0,
					};

				case IRichTextAttributeValue richText:
					{
					string text = RichTextPlainText.GetText(richText.Value);

					return new ExportedValue
					{
							Text					= text,
							Rich					= richText.Value,
							IsEmpty					= text.Length == 0 && !RichTextPlainText.HasNonPlainContent(richText.Value),
							NonPlainRichContent		= RichTextPlainText.HasNonPlainContent(richText.Value),
					};
					}

				case IIntegerAttributeValue integer:
					return new ExportedValue
					{
							Text		= integer.Value.ToString(CultureInfo.InvariantCulture),
							Number		= integer.Value,
					};

				case IRealAttributeValue real:
					return new ExportedValue
					{
							Text		= real.Value.ToString("R", CultureInfo.InvariantCulture),
							Number		= real.Value,
					};

				case IBooleanAttributeValue boolean:
					return new ExportedValue
					{
							Text		= boolean.Value ? "Yes" : "No",
							Boolean		= boolean.Value,
					};

				case IDateTimeAttributeValue dateTime:
					return new ExportedValue
					{
							Text		= DateTimeAttributeFormat.Display(dateTime.Value),
							Moment		= DateTimeAttributeFormat.IsSet(dateTime.Value) ? dateTime.Value : (DateTime?)null,
							IsEmpty		= !DateTimeAttributeFormat.IsSet(dateTime.Value),
					};

				case ISelectionAttributeValue selection:
					{
					string text = SelectedNames(selection.Value);

					return new ExportedValue
					{
							Text		= text,
							IsEmpty		= text.Length == 0,
					};
					}

				case IComputedAttributeValue computed:
					{
					// Evaluated against the item's current values, which is how the results are
					// frozen into stored values.
					ComputedExpressionResult result = ComputedAttributeEvaluator.Evaluate(
							computed.Expression,
							computed.Name,
							new ItemValueSource(item));

					if (!result.IsSuccess)
					{
						// A failed evaluation is only a warning: the row is treated as empty, is
						// not counted, and is not listed as a failure.
						warnings.Add($"Row {row}: the computed value cannot be evaluated ({result.ErrorKind}) — exported as empty.");

						return new ExportedValue
						{
								Text		= string.Empty,
								IsEmpty		= true,
						};
					}

					return new ExportedValue
					{
							Text		= result.Value.ToString("R", CultureInfo.InvariantCulture),
							Number		= result.Value,
					};
					}

				default:
					return new ExportedValue
					{
							Text		= string.Empty,
							IsEmpty		= true,
					};
			}
		}

		/// <summary>Parses a number: invariant culture first, then the current culture, then SI notation.</summary>
		/// <returns>The parsed number, or null if the text is empty or not a number</returns>
		private static double? ParseNumber(string text)
		{
			// Trimmed first, so text with only blanks counts as no number at all.
			text = text.Trim();

			if (text.Length == 0)
			{
				return null;
			}

			// Invariant culture is tried first, so "1.5" always parses as one and a half; the
			// current culture is only consulted when that fails, and SI notation last.
			return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double invariant)
					? (double?)invariant
					: double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out double localized)
						? (double?)localized
						: SiNumberParser.TryParse(text, out double si) ? si : null;
		}

		private static string Excerpt(string text)
		{
			// Texts longer than 40 characters are cut to 37 characters plus an ellipsis, so a
			// 50-character value is shown as 38 characters.
			return text.Length <= 40 ? text : text[..37] + "…";
		}

		#endregion
		#region ItemValueSource

		/// <summary>Resolves the computed-value references against the other attributes of an item.</summary>
		private sealed class ItemValueSource : IComputedValueSource
		{
			private readonly IStructuredDocumentItem m_item;

			public ItemValueSource(IStructuredDocumentItem item)
			{
				m_item = item;
			}

			public ComputedAttributeInfo? Find(string name)
			{
				foreach (IAttributeValue value in m_item.AttributeValues)
				{
					// The first value whose name matches, ignoring case, wins, even when later
					// values have the same name.
					if (!string.Equals(value.Name, name, StringComparison.OrdinalIgnoreCase))
					{
						continue;
					}

					return value switch
					{
							IComputedAttributeValue cAv	=> ComputedAttributeInfo.Computed(cAv.Expression),
							IIntegerAttributeValue iAv	=> ComputedAttributeInfo.Numeric(iAv.Value),
							IRealAttributeValue rAv		=> ComputedAttributeInfo.Numeric(rAv.Value),

							IPlainTextAttributeValue pAv
								=> SiNumberParser.TryParse(pAv.Value, out double number)
									? ComputedAttributeInfo.Numeric(number)
									: ComputedAttributeInfo.NonNumeric(pAv.Value),

							_							=> ComputedAttributeInfo.NonNumeric(null)
					};
				}

				// Null means that no attribute with this name exists on the item.
				return null;
			}
		}

		#endregion
	}
}
