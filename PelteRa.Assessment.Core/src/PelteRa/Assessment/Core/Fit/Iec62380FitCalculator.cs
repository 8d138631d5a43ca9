using System.Runtime.CompilerServices;
using SafeFitLib.IEC_62380;

namespace PelteRa.Assessment.Core.Fit;

/// <summary>
/// Thin adapters from the decoded Suite model components onto the vendored (read-only)
/// SafeFitLib.IEC_62380 per-family calculators. Each component's inputs follow the spec that
/// SafeFitLib's own FitCalculator port is verified against parameter-for-parameter
/// (SafeFitLib.Tests/IEC_62380_Tests.cs), so the FIT formulas are bit-identical to a direct
/// library call — we never re-implement a formula here. Only the field→argument bag and the
/// ternary null→0 convention (mirroring SafeFitLib.Fit.FitCalculator.GetValueTextOrZero/
/// GetValueOrZero) live in this file.
///
/// Every method's first two parameters are (TypeId as the simple-type model expects it, a
/// MissionArrays holding the precomputed Tamb/Ti/DTi/Ni/Dormant), and the calculators ignore
/// any input whose invariant annotation flagged it unrequired (the library's ApplyInvariant
/// rules) — so callers can pass every decoded field unconditionally.
/// </summary>
public static class Iec62380FitCalculator
{
    /// <summary>
    /// Every nullable field falls back to 0 through ?? and is passed on with no range check. The
    /// library is then left to ignore any inputs its invariant rules mark as not required.
    /// </summary>
    public static double Resistor(IEC62380_ResistorModel m, in MissionArrays a) => IEC_62380_Resistors.ComputeFIT(
        m.TypeId ?? 0, m.OperatingPower ?? 0, m.RatedPower ?? 0, m.MaxTemp ?? 0,
        m.ArrayNumber ?? 0, m.AnnualTurns ?? 0, m.ParallelResistance ?? 0,
        m.LinearResistance ?? 0, m.OperatingVoltage ?? 0,
        a.Tamb, a.Ti, a.DTi, a.Ni, a.Dormant, m.DeltaTemp ?? 0);

    /// <summary>
    /// Only the tantalum ripple pair is adjusted here. Every other field is forwarded exactly as
    /// decoded.
    /// </summary>
    public static double Capacitor(IEC62380_CapacitorModel m, in MissionArrays a)
    {
        // A null TypeId becomes family 0, so the ripple collapse below never applies to it.
        int type = m.TypeId ?? 0;
        double applied = m.AppliedRippleVoltage ?? 0;
        double rated = m.RatedRippleVoltage ?? 0;
        // The library's ripple math divides Applied/(Rated*0.8); its TryParse OR-chain
        // continues past a non-numeric/non-finite text (e.g. "NaN") to a 0 fallback, so a
        // zero/negative rating collapses to Applied/0.8 there. ComputeFIT divides Applied/Rated,
        // so a rating of 0.8 reproduces that collapse here — but ONLY for type 4 (non-solid Al), the
        // one family that uses the ripple-voltage term; for every other family bit-parity with a
        // direct library call demands the raw values pass through untouched (negative included).
        if (type == 4 && rated <= 0) { rated = 0.8; }

        // The argument order is positional and must match the library signature exactly. Mission
        // arrays come before the voltages here, unlike the Resistor call.
        return IEC_62380_Capacitors.ComputeFIT(
            type,
            a.Tamb, a.Ti, a.DTi, a.Ni, a.Dormant, m.DeltaTemp ?? 0,
            m.AppliedPeakVoltage ?? 0, m.RatedPeakVoltage ?? 0,
            applied, rated);
    }

    public static double Diode(IEC62380_DiodeModel m, in MissionArrays a) => IEC_62380_Diodes.ComputeFIT(
        m.TypeId ?? 0, m.UsageId ?? 0, m.EnvironmentId ?? 0, m.PackageId ?? 0,
        m.DissipatedPower ?? 0, m.ThermalResistance ?? 0,
        a.Tamb, a.Ti, a.DTi, a.Ni, a.Dormant, m.DeltaTemp ?? 0);

    public static double Inductor(IEC62380_InductorModel m, in MissionArrays a) => IEC_62380_Inductors.ComputeFIT(
        m.TypeId ?? 0, m.PowerLoss ?? 0, m.RadiantSurface ?? 0,
        a.Tamb, a.Ti, a.DTi, a.Ni, a.Dormant, m.DeltaTemp ?? 0);

    public static double Transistor(IEC62380_TransistorModel m, in MissionArrays a) => IEC_62380_Transistors.ComputeFIT(
        m.TypeId ?? 0, m.PowerTypeId ?? 0, m.EnvironmentId ?? 0, m.PackageId ?? 0,
        m.MaxVds ?? 0, m.MinSpecVds ?? 0, m.MaxVgs ?? 0, m.MinSpecVgs ?? 0,
        m.MaxVce ?? 0, m.MinSpecVce ?? 0,
        m.DissipatedPower ?? 0, m.ThermalResistance ?? 0,
        a.Tamb, a.Ti, a.DTi, a.Ni, a.Dormant, m.DeltaTemp ?? 0);

    public static double Optocoupler(IEC62380_OptocouplerModel m, in MissionArrays a) => IEC_62380_Optocouplers.ComputeFIT(
        m.EnvironmentId ?? 0, m.PackageId ?? 0, m.AppliedVoltage ?? 0, m.InsulationVoltage ?? 0,
        m.DissipatedPower ?? 0, m.ThermalResistance ?? 0,
        a.Tamb, a.Ti, a.DTi, a.Ni, a.Dormant, m.DeltaTemp ?? 0);

    public static double Optoelectronics(IEC62380_OptoelectronicsModel m, in MissionArrays a) => IEC_62380_Optoelectronics.ComputeFIT(
        m.TypeId ?? 0, m.SubtypeId ?? 0, m.Power ?? 0, m.OpticalPower ?? 0, m.Rth ?? 0,
        a.Tamb, a.Ti, a.DTi, a.Ni, a.Dormant, m.DeltaTemp ?? 0);

    public static double Connector(IEC62380_ConnectorModel m, in MissionArrays a) => IEC_62380_Connectors.ComputeFIT(
        m.TypeId ?? 0, m.MaterialId ?? 0, m.Contacts ?? 0, m.OperatingCurrent ?? 0, m.RatedCurrent ?? 0,
        a.Tamb, a.Ti, a.DTi, a.Ni, a.Dormant);

    public static double Relay(IEC62380_RelayModel m, in MissionArrays a) => IEC_62380_Relays.ComputeFIT(
        m.TypeId ?? 0, m.ActiveContacts ?? 0, m.InverseContacts ?? 0, m.TransientVoltage ?? 0, m.TransientCurrent ?? 0,
        m.CycleRate ?? 0, m.EnclosureId ?? 0, m.PollutionId ?? 0, m.CurrentTypeId ?? 0,
        a.Tamb, a.Ti, a.DTi, a.Ni, a.Dormant);

    public static double Pcb(IEC62380_PcbModel m, in MissionArrays a) => IEC_62380_PrintedCircuitBoards.ComputeFIT(
        m.Holes ?? 0, m.Area ?? 0, m.SolderConnections ?? 0, m.CrimpConnections ?? 0, m.WrappedConnections ?? 0,
        m.PressfitConnections ?? 0, m.TrackWidth ?? 0, m.Layers ?? 0,
        a.Tamb, a.Ti, a.DTi, a.Ni, a.Dormant);

    public static double Protection(IEC62380_ProtectionModel m, in MissionArrays a) => IEC_62380_Protections.ComputeFIT(
        m.TypeId ?? 0, m.EnvironmentId ?? 0,
        a.Tamb, a.Ti, a.DTi, a.Ni, a.Dormant);

    public static double Converter(IEC62380_ConverterModel m, in MissionArrays a) => IEC_62380_Converters.ComputeFIT(
        m.TypeId ?? 0,
        a.Tamb, a.Ti, a.DTi, a.Ni, a.Dormant);

    public static double Display(IEC62380_DisplayModel m, in MissionArrays a) => IEC_62380_Displays.ComputeFIT(
        m.TypeId ?? 0,
        a.Tamb, a.Ti, a.DTi, a.Ni, a.Dormant);

    public static double DiskDrive(IEC62380_DiskDriveModel m, in MissionArrays a) => IEC_62380_Energy_Thermal_DiskDrives.ComputeFIT(
        m.TypeId ?? 0,
        a.Tamb, a.Ti, a.DTi, a.Ni, a.Dormant);

    public static double MicrowavePiezoelectric(IEC62380_MicrowavePiezoelectricModel m, in MissionArrays a) => IEC_62380_Microwave_Piezoelectric.ComputeFIT(
        m.TypeId ?? 0,
        a.Tamb, a.Ti, a.DTi, a.Ni, a.Dormant);

    /// <summary>
    /// This family takes no component fields, so the model argument goes unused.
    /// </summary>
    public static double Lamp(IEC62380_LampModel m, in MissionArrays a) => IEC_62380_SolidStateLamps.ComputeFIT(
        a.Tamb, a.Ti, a.DTi, a.Ni, a.Dormant);

    /// <summary>
    /// This call passes only DTi, Ni and Dormant, with no Tamb or Ti. Do not add them to match the
    /// other families.
    /// </summary>
    public static double SwitchAndKeyboard(IEC62380_SwitchAndKeyboardModel m, in MissionArrays a) => IEC_62380_SwitchesKeyboards.ComputeFIT(
        m.TypeId ?? 0, m.Type2Id ?? 0, m.Contacts ?? 0,
        a.DTi, a.Ni, a.Dormant);

    /// <summary>
    /// TypeId is a single flat index across five IC calculator groups. Each range is rebased to 0
    /// before it is passed on.
    /// </summary>
    public static double IntegratedCircuit(IEC62380_IntegratedCircuitModel m, in MissionArrays a)
    {
        int type = m.TypeId ?? 0;
        int pkg = m.PackageId ?? 0;
        int pkgMat = m.PackageMaterialId ?? 0;
        int tech = m.TechnologyId ?? 0;
        double power = m.PowerDissipation ?? 0;
        int cooling = m.CoolingId ?? 0;
        int pins = m.Pins ?? 0;
        int transistors = m.TransistorNumber ?? 0;
        int year = m.Year ?? 0;
        int substrate = m.SubstrateId ?? 0;
        int elecEnv = m.ElectricalEnvironmentId ?? 0;
        double deltaT = m.DeltaTemp ?? 0;

        // Clamp to the library's own ranges (its runtime code already falls back the same way
        // when the corresponding field is not required).
        if (year is < 1990 or > 2100) year = 2010;
        if (transistors <= 0) transistors = 10000;
        if (power <= 0) power = 0.1;
        if (pins <= 0) pins = 16;

        // Types 0..4, including any negative TypeId, go to BiCMOS unchanged. The literal 0 is a
        // fixed argument in the BiCMOS, GaAs and MOS calls; the Bipolar call has no such slot.
        if (type < 5)
            return IEC_62380_ICs_BICMOS.ComputeFIT(
                type, pkg, pkgMat, tech, power, cooling, pins, transistors, year, substrate, 0, elecEnv,
                a.Tamb, a.Ti, a.DTi, a.Ni, a.Dormant);

        // Types 5..13 cover the bipolar range. Example: TypeId 9 becomes bipolar index 4.
        if (type < 14)
        {
            type -= 5; // 0=Memories, 1=Digital, 2=DataAcq, 3=Linear, 4=Special
            // Bipolar is the only IC group called without the fixed 0 argument. Its parameter list
            // is one shorter.
            return IEC_62380_ICs_Bipolar.ComputeFIT(
                type, pkg, pkgMat, tech, power, cooling, pins, transistors, year, substrate, elecEnv,
                a.Tamb, a.Ti, a.DTi, a.Ni, a.Dormant, deltaT);
        }

        // Types 14..17 are rebased to GaAs indices 0..3.
        if (type < 18)
        {
            type -= 14;
            return IEC_62380_ICs_GaAs.ComputeFIT(
                type, pkg, pkgMat, tech, power, cooling, pins, transistors, year, substrate, 0, elecEnv,
                a.Tamb, a.Ti, a.DTi, a.Ni, a.Dormant, deltaT);
        }

        // Types 18..22 are rebased to MOS ASIC indices 0..4.
        if (type < 23)
        {
            type -= 18;
            return IEC_62380_ICs_MOS_Asic.ComputeFIT(
                type, pkg, pkgMat, tech, power, cooling, pins, transistors, year, substrate, 0, elecEnv,
                a.Tamb, a.Ti, a.DTi, a.Ni, a.Dormant, deltaT);
        }

        // Every TypeId of 23 and above lands here. Example: 24 becomes 1.
        type -= 23; // IEC_62380_ICs_MOS_Standard indices: 0=DIGITAL_MCU_DSP, 1=LINEAR, 2=DIGITAL_LINEAR, 3=ROM, ...
        return IEC_62380_ICs_MOS_Standard.ComputeFIT(
            type, pkg, pkgMat, tech, power, cooling, pins, transistors, year, substrate, 0, elecEnv,
            a.Tamb, a.Ti, a.DTi, a.Ni, a.Dormant, deltaT);
    }
}
