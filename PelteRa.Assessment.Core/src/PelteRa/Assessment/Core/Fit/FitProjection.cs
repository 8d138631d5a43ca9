using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PelteRa.Assessment.Core.Fit;

/// <summary>A single row of the FIT breakdown table.</summary>
public sealed record FitComponentRow(
    string Designator,
    string Family,
    int? TypeId,
    int? EnvironmentId,
    double Fit,
    double Share);

/// <summary>
/// Project-level FIT summary: total, mission profile, and a flag
/// telling whether the total is actually finite.
/// </summary>
public sealed record FitSummary(
    double TotalFit,
    int ComponentCount,
    double? MtbfHours,
    string? MissionProfileName,
    IReadOnlyList<string> NonFiniteComponents)
{
    /// <summary>
    /// A single infinite or NaN component rate makes the total non-finite, so this flag is false
    /// whenever any part's FIT is Infinity or NaN.
    /// </summary>
    public bool IsFinite => double.IsFinite(TotalFit);
}

/// <summary>
/// Pure projection helpers used by the IEC 62380 FIT report.
/// </summary>
/// <remarks>
/// <para>
/// <b>MTBF convention.</b> <c>MTBF (hours) = 10^9 / total_FIT</c>.
/// </para>
/// </remarks>
public static class FitProjection
{
    /// <summary>
    /// Hours-per-FIT factor for MTBF computation. 1 FIT = 1 failure
    /// per 10^9 hours, so MTBF = 10^9 / FIT when FIT is finite.
    /// </summary>
    public const double HOURS_PER_FIT = 1.0e9;

    /// <summary>
    /// Build the headline summary for a project. Always returns a
    /// non-null record; <see cref="FitSummary.MtbfHours"/> is null
    /// when total FIT is zero / non-finite and a positive double
    /// otherwise.
    /// </summary>
    public static FitSummary Summarize(SfitProject? project)
    {
        // A null project is rejected with an exception; the method never returns a placeholder
        // summary.
        if (project is null) throw new ArgumentNullException(nameof(project));

        // The total can be Infinity or NaN. The MTBF guard below and IsFinite on the record both
        // rely on that being possible.
        var total = project.TotalFit();

        // MTBF is meaningful only for strictly positive finite FIT.
        // Zero would be infinite MTBF; non-finite is undefined.
        double? mtbf = double.IsFinite(total) && total > 0
            ? HOURS_PER_FIT / total
            : null;

        // Example: a total of 250 FIT gives an MTBF of 1e9 / 250 = 4,000,000 hours. A total of 0
        // FIT gives a null MTBF.
        return new FitSummary(
            TotalFit: total,
            ComponentCount: project.ComponentCount(),
            MtbfHours: mtbf,
            // A project without IEC 62380 data or without a mission profile yields a null name
            // rather than an exception.
            MissionProfileName: project.Data.Iec62380Data?.MissionProfile?.Name,
            NonFiniteComponents: project.NonFiniteComponents());
    }

    /// <summary>
    /// Build the sorted breakdown table. Sorted by FIT descending so
    /// the dominant contributor lands at the top; zero-FIT parts sink
    /// to the bottom but still get a row so the full inventory is
    /// listed.
    /// </summary>
    /// <remarks>
    /// Rows whose FIT is non-finite are pinned to the top regardless
    /// of the sort key, because a single <c>Infinity</c> would
    /// otherwise make every finite row look like a zero contributor.
    /// </remarks>
    public static IReadOnlyList<FitComponentRow> Rows(SfitProject? project)
    {
        if (project is null) throw new ArgumentNullException(nameof(project));

        // The total is computed once and shared by every row, so all shares use the same
        // denominator.
        var total = project.TotalFit();
        // Shares are only computed when the total is finite and positive. Otherwise dividing by
        // the total would give NaN, Infinity or a division by zero.
        var shareable = double.IsFinite(total) && total > 0;

        // Example: a part at 50 FIT in a 250 FIT project gets a share of 0.2. A NaN or infinite
        // part gets a share of 0.0.
        var rows = project
            .ComponentInfoByDesignator()
            .Select(entry => new FitComponentRow(
                Designator: entry.Key,
                Family: entry.Value.Family,
                TypeId: entry.Value.TypeId,
                EnvironmentId: entry.Value.EnvironmentId,
                Fit: entry.Value.Fit,
                // Per-row share only as a finite fraction of the project
                // total. If the total itself is non-finite every row's
                // share is zero.
                Share: shareable && double.IsFinite(entry.Value.Fit)
                    ? entry.Value.Fit / total
                    : 0.0))
            .OrderByDescending(row =>
                // Pin non-finite FIT to the top of the table.
                double.IsFinite(row.Fit) ? row.Fit : double.MaxValue)
            .ThenBy(row => row.Designator, StringComparer.Ordinal);

        // The list is materialised here so the sort runs once and callers get a fixed snapshot
        // instead of a query that re-sorts on each enumeration.
        return rows.ToList();
    }

    /// <summary>
    /// Format a FIT value for human consumption.
    /// </summary>
    /// <remarks>
    /// <list type="bullet">
    ///   <item>NaN &rarr; "—" (em-dash, so tables stay aligned).</item>
    ///   <item>+∞ &rarr; "∞".</item>
    ///   <item>-∞ &rarr; "-∞".</item>
    ///   <item>0.0 &rarr; "0".</item>
    ///   <item>(0, 0.01) &rarr; "0.####E+0" for compactness.</item>
    ///   <item>[0.01, 10) &rarr; up to three decimals.</item>
    ///   <item>Otherwise &rarr; up to two decimals.</item>
    /// </list>
    /// The invariant culture is used so the output does not depend on
    /// the locale.
    /// </remarks>
    public static string FormatFit(double fit)
    {
        // NaN has to be checked before the magnitude tests, because every comparison with NaN is
        // false.
        if (double.IsNaN(fit)) return "—";
        if (double.IsInfinity(fit)) return fit > 0 ? "∞" : "-∞";
        // The thresholds use the magnitude, so negative values format like positive ones and the
        // custom format string keeps the minus sign.
        var abs = Math.Abs(fit);
        // Examples: 0.00123 becomes "1.23E-3", 3.14159 becomes "3.142", and 123.456 becomes
        // "123.46". A trailing "#" drops zero decimals, so 2.5 becomes "2.5".
        var fmt = abs == 0.0 ? "0"
            : abs < 0.01 ? "0.####E+0"
            : abs < 10.0 ? "0.###"
            : "0.##";
        // The invariant culture fixes the decimal separator as "." whatever the thread culture is.
        return fit.ToString(fmt, CultureInfo.InvariantCulture);
    }
}
