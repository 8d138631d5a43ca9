using System.Collections.Generic;
using System.Linq;

namespace PelteRa.Assessment.Core.Fit;

/// <summary>
/// Compact struct-of-arrays view of an
/// <see cref="IEC62380_MissionProfileModel"/>'s thermal phase + cycle
/// data.
/// </summary>
/// <remarks>
/// <para>
/// <c>Tamb</c> / <c>ti</c> / <c>ΔTi</c> / <c>Ni</c> / <c>Dormant</c>
/// are held as five parallel arrays sharing the same indexing.
/// </para>
/// <para>
/// Built directly from <see cref="IEC62380_MissionProfileModel"/>
/// rather than from <see cref="SfitProject"/>.
/// </para>
/// </remarks>
public readonly struct MissionArrays
{
    /// <summary>
    /// These arrays are exposed by reference, so writes through them change this value's contents
    /// even though the struct is readonly.
    /// </summary>
    public double[] Tamb { get; }
    public double[] Ti { get; }
    public double[] DTi { get; }
    public double[] Ni { get; }
    public bool[] Dormant { get; }

    public MissionArrays(double[] tamb, double[] ti, double[] dti, double[] ni, bool[] dormant)
    {
        Tamb = tamb;
        Ti = ti;
        DTi = dti;
        Ni = ni;
        Dormant = dormant;
    }

    /// <summary>
    /// Pull the parallel arrays out of an IEC 62380 mission profile.
    /// Always returns non-null arrays — empty for projects without a
    /// mission profile (so consumers can index without a guard).
    /// </summary>
    /// <remarks>
    /// <c>Tau</c> is stored as a percent (0–100) in the on-disk
    /// schema, but this struct uses 0–1 fractional time-share.
    /// Callers that need the raw percent can convert with
    /// <c>Ti[i] * 100</c>.
    /// </remarks>
    public static MissionArrays From(IEC62380_MissionProfileModel? profile)
    {
        // A null profile, or null phase or cycle lists, produce empty arrays instead of a null
        // dereference.
        var phases = profile?.ThermalPhases ?? new List<IEC62380_ThermalPhaseModel>();
        // Tamb and Ti take their length from the thermal phases, while DTi, Ni and Dormant take
        // theirs from the thermal cycles.
        var cycles = profile?.ThermalCycles ?? new List<IEC62380_ThermalCycleModel>();
        // Example: a Tau of 25 percent becomes a Ti of 0.25.
        return new MissionArrays(
            tamb: phases.Select(p => p.Tamb).ToArray(),
            ti: phases.Select(p => p.Tau / 100.0).ToArray(),
            dti: cycles.Select(c => c.DT).ToArray(),
            ni: cycles.Select(c => c.N).ToArray(),
            dormant: cycles.Select(c => c.Dormant).ToArray());
    }
}
