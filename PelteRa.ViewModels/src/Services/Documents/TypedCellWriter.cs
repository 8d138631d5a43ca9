/*
 * Turns one text cell into a value of an attribute's datatype, for two uses: Write stores it on a
 * live item's attribute value and adds a context-prefixed note when it cannot, while Preview only
 * renders what the cell would become for a given datatype and reports the reason in an out
 * parameter. Both paths parse numbers the same way, accept the same yes/no words and apply the
 * same whole-number test, so a change to one rule has to be made in both to keep the preview and
 * the written result in step.
 */
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Values;
using PelteRa.Models.Components.StructuredDocuments.Items;
using PelteRa.ViewModels.Dialogs.AI.Markdown;
using PelteRa.ViewModels.Dialogs.Import;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PelteRa.ViewModels.Services.Documents
{
    /// Writes one cell of a data source onto a document requirement's attribute, coerced
    /// to the attribute's own datatype: a rich-text or plain-text attribute takes the text
    /// verbatim, an integer/real/Boolean/date attribute takes the cell only when it is
    /// recognised, a selection attribute takes the option the cell names. A cell the datatype
    /// cannot hold is noted and left unwritten; an empty cell and an attribute kind the writer
    /// does not handle leave the attribute untouched.
    public static class TypedCellWriter
    {
        /// Writes the cell onto the attribute of the given name.
        public static void Write(IStructuredDocumentItem item, string attributeName, string cell, string context, List<string> notes, IFormatProvider? numberFormat = null)
        {
            // Names are compared with string ==, which is exact and case-sensitive. The first
            // value with that name wins.
            var target = item.AttributeValues.FirstOrDefault(av => av.Name == attributeName);
            if (target == null)
            {
                notes.Add($"{context}: no attribute with this name exists");
                return;
            }

            // Only the typed cases below use the trimmed text. The two text cases store the cell
            // exactly as given, surrounding whitespace included.
            var trimmed = cell.Trim();
            switch (target)
            {
                case IPlainTextAttributeValue plain:
                    plain.Value = cell;
                    break;
                case IRichTextAttributeValue rich:
                    rich.Value = RichTextFromMarkdown.ToSection(cell);
                    break;
                case IIntegerAttributeValue integer:
                    if (trimmed.Length == 0) break;
                    // The parsed double must equal its own rounding and fit in an int. "3.0"
                    // becomes 3; "3.5" is not whole and "3e9" is above int.MaxValue, so both are
                    // only noted.
                    if (TryParseNumber(trimmed, numberFormat, out var wholeNumber) && Math.Abs(Math.Round(wholeNumber) - wholeNumber) < double.Epsilon && wholeNumber >= int.MinValue && wholeNumber <= int.MaxValue)
                        integer.Value = (int)Math.Round(wholeNumber);
                    else
                        notes.Add(context + $": \"{Excerpt(trimmed)}\" is not an integer");
                    break;
                case IRealAttributeValue real:
                    if (trimmed.Length == 0) break;
                    // Any text that parses is stored, including exponent forms such as "1e3"
                    // (1000), because the parse allows NumberStyles.Float.
                    if (TryParseNumber(trimmed, numberFormat, out var number))
                        real.Value = number;
                    else
                        notes.Add(context + $": \"{Excerpt(trimmed)}\" is not a number");
                    break;
                case IBooleanAttributeValue flag:
                    if (trimmed.Length == 0) break;
                    // Lower-casing first lets "YES" or "Y" match. Any word outside the two lists
                    // gets a note and leaves the value unchanged.
                    switch (trimmed.ToLowerInvariant())
                    {
                        case "true" or "yes" or "sí" or "si" or "1" or "y":
                            flag.Value = true;
                            break;
                        case "no" or "false" or "0" or "n":
                            flag.Value = false;
                            break;
                        default:
                            notes.Add(context + $": \"{Excerpt(trimmed)}\" is not a yes/no value");
                            break;
                    }
                    break;
                case IDateTimeAttributeValue date:
                    if (trimmed.Length == 0) break;
                    // Which date text is accepted is decided entirely by
                    // DateTimeAttributeFormat.TryParse.
                    if (DateTimeAttributeFormat.TryParse(trimmed, out var moment))
                        date.Value = moment;
                    else
                        notes.Add(context + $": \"{Excerpt(trimmed)}\" is not a date");
                    break;
                case ISelectionAttributeValue selection:
                    if (trimmed.Length == 0) break;
                    // Option names are matched case-insensitively, and the first match wins. The
                    // stored value is built by the attribute's definition from that option, not
                    // from the cell text.
                    var choice = selection.Definition.DatatypeConfig.AvailableChoices.FirstOrDefault(c => string.Equals(c.Name, trimmed, StringComparison.OrdinalIgnoreCase));
                    if (choice != null)
                        selection.Value = selection.Definition.CreateValue(choice);
                    else
                        notes.Add(context + $": \"{Excerpt(trimmed)}\" is not one of the choices");
                    break;
            }
        }

        /// What the cell reads as, per the attribute datatype it is to land on. A yes/no cell
        /// comes back as "True"/"False", a cell the datatype could not hold comes back empty
        /// with its reason in <paramref name="problem"/>.
        public static string? Preview(EAttributeDataType type, string cell, IReadOnlyList<string>? choices, out string? problem, IFormatProvider? numberFormat = null)
        {
            // It is cleared up front, so every successful or empty result leaves it null.
            problem = null;
            switch (type)
            {
                case EAttributeDataType.RichText:
                case EAttributeDataType.PlainText:
                    return cell;
                case EAttributeDataType.Integer:
                {
                    var trimmed = cell.Trim();
                    if (trimmed.Length == 0) return string.Empty;
                    // The whole number is shown in the current UI culture, not in the format it
                    // was parsed with. For example, "7.0" reads back as "7".
                    if (TryParseNumber(trimmed, numberFormat, out var wholeNumber) && Math.Abs(Math.Round(wholeNumber) - wholeNumber) < double.Epsilon && wholeNumber >= int.MinValue && wholeNumber <= int.MaxValue)
                        return ((int)Math.Round(wholeNumber)).ToString(CultureInfo.CurrentCulture);
                    problem = $"\"{Excerpt(trimmed)}\" is not an integer";
                    return string.Empty;
                }
                case EAttributeDataType.Real:
                {
                    var trimmed = cell.Trim();
                    if (trimmed.Length == 0) return string.Empty;
                    if (TryParseNumber(trimmed, numberFormat, out var number))
                        return number.ToString(CultureInfo.CurrentCulture);
                    problem = $"\"{Excerpt(trimmed)}\" is not a number";
                    return string.Empty;
                }
                case EAttributeDataType.Boolean:
                {
                    var trimmed = cell.Trim();
                    if (trimmed.Length == 0) return string.Empty;
                    switch (trimmed.ToLowerInvariant())
                    {
                        case "true" or "yes" or "sí" or "si" or "1" or "y":
                            // bool.TrueString and bool.FalseString give "True" and "False",
                            // whatever word the cell used.
                            return bool.TrueString;
                        case "no" or "false" or "0" or "n":
                            return bool.FalseString;
                        default:
                            problem = $"\"{Excerpt(trimmed)}\" is not a yes/no value";
                            return string.Empty;
                    }
                }
                case EAttributeDataType.DateTime:
                {
                    var trimmed = cell.Trim();
                    if (trimmed.Length == 0) return string.Empty;
                    if (DateTimeAttributeFormat.TryParse(trimmed, out var moment))
                        return DateTimeAttributeFormat.DisplayShort(moment);
                    problem = $"\"{Excerpt(trimmed)}\" is not a date";
                    return string.Empty;
                }
                case EAttributeDataType.Selection:
                {
                    var trimmed = cell.Trim();
                    if (trimmed.Length == 0) return string.Empty;
                    // With a null choice list, every non-empty cell is reported as not a choice. A
                    // match returns the list's own spelling, so "high" previews as "High".
                    var choice = choices?.FirstOrDefault(c => string.Equals(c, trimmed, StringComparison.OrdinalIgnoreCase));
                    if (choice != null) return choice;
                    problem = $"\"{Excerpt(trimmed)}\" is not one of the choices";
                    return string.Empty;
                }
                // Datatypes without a case here preview as an empty string and report no problem.
                default:
                    return string.Empty;
            }
        }

        // Reads a number under the given format, or under the '.'-decimal format when none is given.
        private static bool TryParseNumber(string text, IFormatProvider? numberFormat, out double number) =>
            double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, numberFormat ?? TabularNumberFormat.For('.'), out number);

        /// <summary>
        /// Quotes in notes stay short: text of up to 30 characters is kept whole, and longer text
        /// is cut to its first 27 characters plus an ellipsis.
        /// </summary>
        private static string Excerpt(string text) => text.Length <= 30 ? text : text[..27] + "…";
    }
}
