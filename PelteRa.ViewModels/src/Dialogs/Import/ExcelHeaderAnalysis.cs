using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PelteRa.ViewModels.Utils;

namespace PelteRa.ViewModels.Dialogs.Import;

/// <summary>
/// Header/row heuristics for the tabular import pages (Excel and CSV share one set of rules — a
/// CSV is an Excel sheet with one table). <see cref="LooksLikeHeaderRow"/> drives the
/// header-row checkbox's initial state; <see cref="ColumnNames"/> turns a header row (or a generated
/// fallback) into the (deduplicated) column names the target model is built from.
/// </summary>
public static class ExcelHeaderAnalysis
{
   private const string FALLBACK_NAME_FORMAT = "Attribute {0}";

   /// <summary>
   /// True when a first row looks like header labels rather than data: every cell is non-empty and
   /// not a number/date. Deliberately loose for the first pass — users override the checkbox.
   /// </summary>
   public static bool LooksLikeHeaderRow(IReadOnlyList<string> firstRow)
   {
      // An empty row never counts as a header.
      if (firstRow.Count == 0)
         return false;

      // A single blank, number or date cell makes the whole row data. For example, "Name", "42"
      // gives false.
      return firstRow.All(cell => !string.IsNullOrWhiteSpace(cell) && !IsNumberOrDate(cell));
   }

   /// <summary>
   /// Column names for a block: the header-row values (sanitized, blanks replaced) when there is a
   /// header, otherwise a generated "Attribute N" per column. Deduplicated within the block.
   /// </summary>
   public static IReadOnlyList<string> ColumnNames(IReadOnlyList<string> firstRow, int columnCount, bool firstRowIsHeader)
   {
      List<string> names = new(columnCount);

      for (int i = 0; i < columnCount; i++)
      {
         // The fallback is used when there is no header, when the row is shorter than columnCount,
         // or when the sanitized label is blank. For example, the third column becomes "Attribute
         // 3".
         string raw = firstRowIsHeader && i < firstRow.Count ? Sanitize(firstRow[i]) : string.Empty;

         if (raw.Length == 0)
            raw = string.Format(CultureInfo.CurrentCulture, FALLBACK_NAME_FORMAT, i + 1);

         // Each name is made unique against the names already taken to its left, so the first of
         // two equal labels keeps its text.
         names.Add(NameHelper.SuggestUniqueName(raw, names));
      }

      return names;
   }

   /// <summary>Bracket characters are reserved by the model's name rules (document-root name syntax) — swap them for round parens.</summary>
   public static string Sanitize(string name) => name.Replace('[', '(').Replace(']', ')').Trim();

   private static bool IsNumberOrDate(string cell)
   {
      string trimmed = cell.Trim();

      // A cell counts as a number or date if it parses under either the invariant or the current
      // culture. NumberStyles.Any also allows currency symbols and thousands separators.
      return double.TryParse(trimmed, NumberStyles.Any, CultureInfo.InvariantCulture, out _) ||
             double.TryParse(trimmed, NumberStyles.Any, CultureInfo.CurrentCulture, out _) ||
             DateTime.TryParse(trimmed, CultureInfo.InvariantCulture, DateTimeStyles.None, out _) ||
             DateTime.TryParse(trimmed, CultureInfo.CurrentCulture, DateTimeStyles.None, out _);
   }
}
