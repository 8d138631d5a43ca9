/*
 * Turns a TraceabilityReport into a list of styled sheets and hands them to StyledXlsxWriter.Save
 * in one call. Save puts Summary first, then one sheet per pair in report order, then Orphans only
 * if there are orphans. SummaryRow derives the gap count, the percentage and the cell colour from
 * an item total and a covered count. The pair sheets list forward rows, and the Orphans sheet
 * gathers uncovered backward rows from every pair.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using PelteRa.Assessment.Parsers;
using PelteRa.Models.Common.Documents;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Projects;

namespace PelteRa.ViewModels.ToolPanes.Traceability
   {
   /// <summary>Exports a <see cref="TraceabilityReport"/> to an .xlsx workbook via the styled structured-document writer: a Summary sheet (one row per pair, coverage figures, colour-flagged for gaps), a sheet per pair (items × links, covered/uncovered per row), and an Orphans sheet.</summary>
   public static class TraceabilityXlsxExport
      {
      /// <summary>
      /// BuildOrphansSheet returns null when there is nothing to report, and that null is filtered
      /// out here so no empty Orphans sheet is written.
      /// </summary>
      public static void Save(String path, TraceabilityReport report)
         {
         var sheets = new List<StyledXlsxWriter.Sheet> { BuildSummarySheet(report) };
         foreach (TraceabilityPair pair in report.Pairs)
            sheets.Add(BuildPairSheet(pair));
         StyledXlsxWriter.Sheet orphans = BuildOrphansSheet(report);
         if (orphans != null)
            sheets.Add(orphans);
         StyledXlsxWriter.Save(path, sheets);
         }

      private static StyledXlsxWriter.Sheet BuildSummarySheet(TraceabilityReport report)
         {
         var rows = new List<IReadOnlyList<StyledXlsxWriter.Cell>>();

         // Each pair yields two summary rows. The forward row uses the pair name, and the backward
         // row is labelled target ← source. Both rows keep the same source and target file
         // columns.
         foreach (TraceabilityPair pair in report.Pairs)
            {
            String sourceFile = TraceabilityPair.DocPath(pair.SourceDocument);
            String targetFile = TraceabilityPair.DocPath(pair.TargetDocument);
            rows.Add(SummaryRow(pair.Name, pair.RelationType, sourceFile, targetFile, pair.ForwardRows.Count, pair.ForwardCovered));
            rows.Add(SummaryRow("Backward: " + TraceabilityPair.DocName(pair.TargetDocument) + " ← " + TraceabilityPair.DocName(pair.SourceDocument),
               pair.RelationType, sourceFile, targetFile, pair.BackwardRows.Count, pair.BackwardCovered));
            }

         // The width array runs parallel to the eight headers, one width per column.
         return new StyledXlsxWriter.Sheet("Summary",
            new[] { "Document pair", "Relation", "Source file", "Target file", "Items", "Covered", "Coverage", "Gaps" },
            rows,
            new[] { 48.0, 16.0, 36.0, 36.0, 10.0, 10.0, 12.0, 10.0 });
         }

      private static IReadOnlyList<StyledXlsxWriter.Cell> SummaryRow(String name, String relation, String sourceFile, String targetFile, Int32 total, Int32 covered)
         {
         Int32 gaps = total - covered;
         // A pair with no items counts as fully covered. For example, total 8 and covered 6 give 2
         // gaps, "75%", and Warning style. Total 3 and covered 2 give "66.7%". Total 0 gives
         // "100%", 0 gaps, and Good style.
         Double percent = total == 0 ? 100.0 : 100.0 * covered / total;
         StyledXlsxWriter.ECellStyle gapStyle = gaps == 0 ? StyledXlsxWriter.ECellStyle.Good : StyledXlsxWriter.ECellStyle.Warning;
         // The first six entries are plain strings converted to cells by StyledXlsxWriter.Cell's
         // implicit conversion. Only the Coverage and Gaps cells carry the computed colour.
         return new StyledXlsxWriter.Cell[]
            {
            name,
            relation,
            sourceFile,
            targetFile,
            total.ToString(CultureInfo.InvariantCulture),
            covered.ToString(CultureInfo.InvariantCulture),
            new StyledXlsxWriter.Cell(percent.ToString("0.#", CultureInfo.InvariantCulture) + "%", gapStyle),
            new StyledXlsxWriter.Cell(gaps.ToString(CultureInfo.InvariantCulture), gapStyle)
            };
         }

      private static StyledXlsxWriter.Sheet BuildPairSheet(TraceabilityPair pair)
         {
         var rows = new List<IReadOnlyList<StyledXlsxWriter.Cell>>();

         // Only forward rows appear here, because uncovered backward items go to the Orphans sheet
         // instead. A covered row with no linked IDs adds no line at all.
         foreach (TraceabilityRow row in pair.ForwardRows)
            {
            // LinkedItems is read with the same index as LinkedIds, so the two lists are expected
            // to line up entry for entry.
            if (row.Covered)
               {
               // One row per link — a source item can trace to several targets
               for (Int32 i = 0; i < row.LinkedIds.Count; i++)
                  rows.Add(new StyledXlsxWriter.Cell[]
                     {
                     row.Id,
                     row.Text,
                     row.LinkedIds[i],
                     TraceabilityAnalyzer.GetItemText(row.LinkedItems[i], 120),
                     new StyledXlsxWriter.Cell("Covered", StyledXlsxWriter.ECellStyle.Good)
                     });
               }
            else
               rows.Add(new[]
                  {
                  new StyledXlsxWriter.Cell(row.Id, StyledXlsxWriter.ECellStyle.Warning),
                  new StyledXlsxWriter.Cell(row.Text, StyledXlsxWriter.ECellStyle.Warning),
                  new StyledXlsxWriter.Cell("—", StyledXlsxWriter.ECellStyle.Warning),
                  new StyledXlsxWriter.Cell(String.Empty, StyledXlsxWriter.ECellStyle.Warning),
                  new StyledXlsxWriter.Cell("UNCOVERED", StyledXlsxWriter.ECellStyle.Warning)
                  });
            }

         return new StyledXlsxWriter.Sheet(SheetName(pair),
            new[] { "Source ID", "Source text", "Target ID", "Target text", "Status" },
            rows,
            new[] { 16.0, 52.0, 16.0, 44.0, 12.0 });
         }

      private static String SheetName(TraceabilityPair pair)
         {
         // Excel caps sheet names at 31 characters; abbreviate rather than letting two pairs collide
         String Abbrev(String name) => name.Length > 14 ? name.Substring(0, 13) + "…" : name;
         // Any name longer than 14 characters becomes its first 13 characters plus "…", which is
         // 14 in total. Two abbreviated names plus the arrow come to at most 29 characters. A
         // 20-character name is cut, while a 14-character one is kept whole.
         return Abbrev(TraceabilityPair.DocName(pair.SourceDocument)) + "→" + Abbrev(TraceabilityPair.DocName(pair.TargetDocument));
         }

      private static StyledXlsxWriter.Sheet BuildOrphansSheet(TraceabilityReport report)
         {
         var rows = new List<IReadOnlyList<StyledXlsxWriter.Cell>>();
         foreach (TraceabilityPair pair in report.Pairs)
            {
            // Uncovered backward rows are target items that no source item links to. Every cell is
            // styled Bad, and the Finding text names the source document and the relation type.
            foreach (TraceabilityRow row in pair.BackwardRows.Where(r => !r.Covered))
               rows.Add(new[]
                  {
                  new StyledXlsxWriter.Cell(TraceabilityPair.DocPath(pair.TargetDocument), StyledXlsxWriter.ECellStyle.Bad),
                  new StyledXlsxWriter.Cell(row.Id, StyledXlsxWriter.ECellStyle.Bad),
                  new StyledXlsxWriter.Cell(row.Text, StyledXlsxWriter.ECellStyle.Bad),
                  new StyledXlsxWriter.Cell("nothing in " + TraceabilityPair.DocName(pair.SourceDocument) + " traces to it (" + pair.RelationType + ")", StyledXlsxWriter.ECellStyle.Bad)
                  });
            }

         // Returning null instead of an empty sheet is what lets Save drop the Orphans sheet
         // entirely.
         if (rows.Count == 0)
            return null;

         return new StyledXlsxWriter.Sheet("Orphans",
            new[] { "Document", "Item ID", "Item text", "Finding" },
            rows,
            new[] { 28.0, 16.0, 52.0, 48.0 });
         }
      }
   }
