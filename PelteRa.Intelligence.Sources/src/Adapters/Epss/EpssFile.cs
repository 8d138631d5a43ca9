using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using PelteRa.Intelligence.Core.Model;

namespace PelteRa.Intelligence.Sources.Adapters.Epss;

/// <summary>A parsed EPSS daily file: score_date plus one triple per CVE.</summary>
public sealed record EpssFile(DateTimeOffset ScoreDate, IReadOnlyList<EpssPoint> Points);

/// <summary>
/// Parses FIRST's epss_scores-daily.csv.gz. The file is one gzip stream; the single
/// '#model_version:..,score_date:..' comment row carries the model date (the day to
/// persist under), then 'cve,epss,percentile' rows.
/// </summary>
public static class EpssCsvParser
{
    /// <summary>
    /// A file with no readable score_date comment keeps every point on fallbackDate; a bad or short
    /// row is skipped alone rather than failing the whole file.
    /// </summary>
    public static EpssFile Parse(byte[] body, DateTimeOffset fallbackDate)
    {
        var csv = Decompress(body);
        var date = fallbackDate;
        var points = new List<EpssPoint>();
        using (var reader = new StringReader(csv))
        {
            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                if (line.Length == 0)
                {
                    continue;
                }
                if (line[0] == '#')
                {
                    if (TryReadScoreDate(line, out var d))
                    {
                        // The date applies only to rows read after this comment, so rows before it
                        // keep the fallback date.
                        date = d;
                    }
                    continue;
                }
                // Skips the header row in any letter case so it is never parsed as a data row.
                if (line.StartsWith("cve,", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var parts = line.Split(',');
                if (parts.Length < 3)
                {
                    continue;
                }
                var id = parts[0].Trim();
                if (id.Length == 0
                    || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var epss)
                    || !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var pct))
                {
                    continue;
                }
                // IDs are upper-cased so "cve-2024-1" and "CVE-2024-1" land on the same key.
                points.Add(new EpssPoint(id.ToUpperInvariant(), date, epss, pct));
            }
        }
        return new EpssFile(date, points);
    }

    private static bool TryReadScoreDate(string commentLine, out DateTimeOffset date)
    {
        date = default;
        var i = commentLine.IndexOf("score_date:", StringComparison.OrdinalIgnoreCase);
        if (i < 0)
        {
            return false;
        }
        // Only the first ten characters are parsed, so "2026-06-27T12:00:00+0000" gives 2026-06-27
        // at midnight UTC, whatever follows.
        var rest = commentLine[(i + "score_date:".Length)..].TrimStart();
        // ISO-8601 UTC: 2026-06-27T12:00:00+0000 — only the date part matters.
        if (rest.Length >= 10 && DateTime.TryParseExact(rest[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var d))
        {
            date = new DateTimeOffset(d, TimeSpan.Zero);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Gzip bodies are sniffed by magic bytes, not the content type: an httpMock
    /// driven by fixture text reports a text content type, but the body is the same
    /// real-world byte stream either way.
    /// </summary>
    private static string Decompress(byte[] body)
    {
        // 0x1F 0x8B is the gzip magic; anything else is already text.
        if (body.Length < 2 || body[0] != 0x1f || body[1] != 0x8b)
        {
            // A body under two bytes can't carry the magic and is decoded as text, so an empty
            // body yields an empty string and no points.
            return Encoding.UTF8.GetString(body);
        }
        using var input = new MemoryStream(body);
        using var gzip = new GZipStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream();
        gzip.CopyTo(output);
        return Encoding.UTF8.GetString(output.ToArray());
    }
}
