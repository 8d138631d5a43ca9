using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PelteRa.Interop.Excel;
using PelteRa.Assessment.Core.Documents;

namespace PelteRa.ViewModels.Dialogs.Import;

/// <summary>
/// Turns CSV text files into <see cref="ExcelSheet"/>s so they flow through the same matrix/preview
/// machinery the Excel page uses (one concept, one code path). Delimiter and quote handling
/// is delegated to <see cref="CsvCodec"/>, sheet shape to <see cref="ExcelSheet"/>.
///
/// Encoding on read: the given encoding when there is one, otherwise UTF-8 without BOM; a byte
/// order mark in the file overrides either.
/// </summary>
public static class CsvTabularSource
{
   /// <summary>Bytes sampled for encoding detection — enough to catch a UTF-8 sequence, cheap to read.</summary>
   private const int DETECTION_BYTES = 65536;

   /// <summary>
   /// Sniffs the encoding from the file's prefix so the encoding dropdown can default to what the
   /// bytes actually are (the user is still free to override). UTF-8 if the whole sample decodes
   /// strictly or starts with a BOM; falls back to Windows-1252 for anything else (legacy exporters)
   /// — which round-trips those bytes 1:1, so the preview is byte-faithful either way.
   /// </summary>
   public static string DetectEncoding(string path)
   {
      byte[] sample;
      try
      {
         using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

         // Only the first 64 KiB is read. An empty file gives an empty sample, which decodes
         // without error and so reports UTF-8.
         sample = new byte[Math.Min(DETECTION_BYTES, stream.Length)];
         int read = stream.Read(sample, 0, sample.Length);

         // Read can return fewer bytes than asked. The sample is shrunk so unread zero bytes are
         // not checked.
         if (read < sample.Length)
            Array.Resize(ref sample, read);
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
      {
         // An unreadable file reports the default. The real error then shows up when the file is
         // read.
         return CANDIDATE_ENCODINGS[0];
      }

      // UTF-8 with BOM
      if (sample.Length >= 3 && sample[0] == 0xEF && sample[1] == 0xBB && sample[2] == 0xBF)
         return "UTF-8";

      // Strict UTF-8 over the sample — but the trailing bytes may be a multi-byte sequence cut off
      // mid-way (just the sample's boundary), so drop such a trailing sequence first.
      int validLength = sample.Length;
      // Only a full sample can end inside a sequence. A shorter sample is the whole file, so bad
      // bytes at its end really are invalid.
      if (sample.Length == DETECTION_BYTES)
      {
         int back = validLength;
         // Steps back over continuation bytes (10xxxxxx).
         while (back > 0 && (sample[back - 1] & 0xC0) == 0x80)
            back--;

         // If a lead byte (0xC0 or above) comes before them, it is dropped too. For example, a
         // sample ending in E2 82 is checked without those two bytes. A complete last sequence is
         // also dropped, which only shortens the check.
         if (back > 0 && sample[back - 1] >= 0xC0)
            validLength = back - 1;
      }

      try
      {
         // throwOnInvalidBytes makes the decoder throw instead of silently substituting U+FFFD,
         // and that throw is the test.
         new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
            .GetString(sample, 0, validLength);
         return "UTF-8";
      }
      catch (DecoderFallbackException)
      {
         // A byte that isn't valid UTF-8 — treat as a Windows-1252/Latin-1/ISO-8859-1 export.
         return "Windows-1252";
      }
   }

   /// <summary>Reads a file's text — <paramref name="encoding"/> when given, otherwise the default; a BOM wins.</summary>
   public static string ReadText(string path, Encoding? encoding = null)
   {
      using StreamReader reader = new(path, encoding ?? DefaultEncoding(), detectEncodingFromByteOrderMarks: true);
      // With detectEncodingFromByteOrderMarks, a BOM in the file overrides the encoding that was
      // passed in.
      return reader.ReadToEnd();
   }

   /// <summary>Resolves an encoding name; blank or unknown names fall back to the default.</summary>
   public static Encoding EncodingFor(string name)
   {
      if (string.IsNullOrWhiteSpace(name))
         return DefaultEncoding();

      try
      {
         // Names the runtime does not recognise throw ArgumentException and fall back to the
         // default. Windows-1252 is a code page the runtime holds only through its provider.
         return CodePagesEncodingProvider.Instance.GetEncoding(name) ?? Encoding.GetEncoding(name);
      }
      catch (ArgumentException)
      {
         return DefaultEncoding();
      }
   }

   /// <summary>
   /// Parses CSV text into one sheet: header row + data (all cells strings, ragged rows padded to
   /// the widest).
   /// </summary>
   public static ExcelSheet ReadSheet(string name, string? csv, char? delimiter = null)
   {
      string text = csv ?? string.Empty;
      // The delimiter is detected only when the caller gives none.
      delimiter ??= CsvCodec.DetectDelimiter(csv);

      // Keep data rows; blank lines inside the file are dropped, but a fully-blank *file* yields nothing.
      List<IReadOnlyList<string>> rows = [.. CsvCodec.Parse(text, delimiter.Value).Where(r => r.Count > 1 || r.Any(c => c.Trim().Length > 0))];

      if (rows.Count == 0)
         throw new ExcelImportException("The file has no rows to import.");

      // Every row is padded to the widest one. For example, rows of 3, 5 and 4 cells all become 5
      // wide.
      int columns = rows.Max(r => r.Count);

      // The first kept row always goes into the header slot. Whether it really is a header is
      // decided elsewhere.
      return new ExcelSheet(
         name,
         Cells(rows[0], columns),
         [.. rows.Skip(1).Select(r => Cells(r, columns))]);
   }

   /// <summary>Reads and parses a file in one step (pass the already-known encoding to skip the default).</summary>
   public static ExcelSheet ReadFile(string path, char? delimiter = null, Encoding? encoding = null) =>
      ReadSheet(Path.GetFileName(path), ReadText(path, encoding), delimiter);

   private static IReadOnlyList<ExcelCell> Cells(IReadOnlyList<string> row, int columns)
   {
      List<ExcelCell> cells = new(columns);

      for (int i = 0; i < columns; i++)
      {
         string text = i < row.Count ? row[i] : string.Empty;
         // Only a zero-length string becomes ExcelCell.Empty; whitespace stays a string cell.
         cells.Add(text.Length == 0 ? ExcelCell.Empty : new ExcelCell(text, EExcelCellKind.Text));
      }

      return cells;
   }

   private static Encoding DefaultEncoding()
   {
      // Exports are UTF-8 far more often than not.
      return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
   }

   /// <summary>
   ///    Encodings offered in the dialog — UTF-8 first, as the default, then the legacy
   ///    single-byte encodings.
   /// </summary>
   public static IReadOnlyList<string> CANDIDATE_ENCODINGS { get; } = ["UTF-8", "Windows-1252", "ISO-8859-1"];
}
