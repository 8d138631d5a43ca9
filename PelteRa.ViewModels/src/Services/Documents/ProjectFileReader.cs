using System;
using System.IO;
using PelteRa.Assessment.Core;
using PelteRa.Assessment.Core.Documents;
using PelteRa.Assessment.Parsers;

namespace PelteRa.ViewModels.Services.Documents;

/// <summary>
/// Turns any project file into plain text for the assistant.
///
/// Structured xlsx/docx/csv and <c>.strdoc</c> files are unwrapped to legible content, PDF is
/// text-extracted, images are flagged for binary attach, and everything else is read raw. PelteRa
/// <b>assessment artifacts</b> (.sfit/.sfmea/.fta envelopes) are unwrapped to their canonical JSON by
/// <see cref="AssessmentArtifactJson"/> before the plain-text fallback.
/// </summary>
public static class ProjectFileReader
{
	/// <summary>
	/// Checked against the file size on disk before decoding, so a large file is never loaded; the
	/// decoded text is capped separately at MaxDecodedChars.
	/// </summary>
	private const long MaxReadBytes = 5 * 1024 * 1024;
	private const int MaxDecodedChars = 60_000;

	/// <summary>
	/// Decode <paramref name="fullPath"/> to text. Returns a short parenthetical
	/// (<c>"(file not found)"</c>, <c>"(file too large…)"</c>, <c>"(could not read file: …)"</c>,
	/// <c>"(PDF has no extractable text…)"</c>, <c>"(binary image …)"</c>) instead of throwing, so a
	/// single bad file degrades the attach list rather than aborting a whole context build.
	/// </summary>
	public static string ReadAsText(string fullPath)
	{
		try
		{
			var info = new FileInfo(fullPath);
			if (!info.Exists)
				return "(file not found)";
			if (info.Length > MaxReadBytes)
				return $"(file too large to read inline: {info.Length / 1024} KB)";

			// The extension is lowercased once here, so every case label in Decode must be
			// lowercase.
			return Cap(Decode(fullPath, info.Extension.ToLowerInvariant()));
		}
		catch (Exception ex)
		{
			// Every failure, including decoder exceptions, becomes a parenthetical string so one
			// bad file never aborts the caller.
			return "(could not read file: " + ex.Message + ")";
		}
	}

	private static string Decode(string fullPath, string ext)
	{
		switch (ext)
		{
			case ".strdoc":
				return StrDocXml.ToJson(fullPath);

			case ".sfit":
			case ".sfmea":
			case ".fta":
				// An assessment artifact envelope carries its canonical JSON; unwrap it so the
				// assistant sees the real content. Non-artifact content falls through to plain text.
				if (AssessmentArtifactJson.IsArtifact(fullPath))
					return AssessmentArtifactJson.Decode(fullPath).Json;
				// Breaks out of the switch rather than returning, so a non-artifact file with one
				// of these extensions is read as raw text.
				break;

			case ".docx":
				return DocxTextExtractor.Extract(fullPath);

			case ".doc":
				return DocTextExtractor.Extract(fullPath);

			case ".csv":
				return CsvCodec.ToJson(fullPath);

			case ".xlsx":
				return XlsxCodec.ToJson(fullPath);

			case ".pdf":
				{
					string pdfText = PdfTextExtractor.Extract(fullPath);
					if (!string.IsNullOrWhiteSpace(pdfText))
						return pdfText;
					return "(PDF has no extractable text — it may be scanned)";
				}

			case ".png":
			case ".jpg":
			case ".jpeg":
			case ".gif":
			case ".webp":
				// The assistant cannot read the bytes as text; sentinel so callers attach as
				// binary instead.
				return "(binary image — attach it to view it)";
		}

		// Any extension not listed, including none, is read as text with default encoding
		// detection.
		return File.ReadAllText(fullPath);
	}

	/// <summary>
	/// Hard-cap the inline content at <see cref="MaxDecodedChars"/> characters.
	/// </summary>
	private static string Cap(string content) =>
		content.Length > MaxDecodedChars
			? string.Concat(content.AsSpan(0, MaxDecodedChars), $"\n\n…[truncated at {MaxDecodedChars:N0} characters — read a specific section or open the file directly]")
			: content;
}
