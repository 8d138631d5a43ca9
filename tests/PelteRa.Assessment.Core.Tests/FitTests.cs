using PelteRa.Assessment.Core.Fit;
using SafeFitLib.IEC_62380;

namespace PelteRa.Assessment.Core.Tests;

public class FitTests
{
    private static IEC62380_MissionProfileModel Profile() => new()
    {
        Name = "bench",
        ThermalPhases = new() { new IEC62380_ThermalPhaseModel { Tamb = 40, Tau = 100 } },
        ThermalCycles = new() { new IEC62380_ThermalCycleModel { DT = 20, N = 365, Dormant = false } },
    };

    [Fact]
    public void SfitProjectGivesComponentAndTotalFit()
    {
        var project = new SfitProject(new AppDataModel { Iec62380Data = new IEC62380_DataModel
        {
            MissionProfile = Profile(),
            Resistors = new List<IEC62380_ResistorModel>
            {
                new() { Designator = "R1", TypeId = IEC_62380_Resistors.Fixed_low_dissipation_film, OperatingPower = 0.125, RatedPower = 0.25 },
                new() { Designator = "R2", TypeId = IEC_62380_Resistors.Fixed_low_dissipation_film, OperatingPower = 0.125, RatedPower = 0.25, DefinedFailuresInTime = 5 },
            },
            Generic = new List<IEC62380_GenericModel> { new() { Designator = "U1", DefinedFailuresInTime = 2.5 } },
        } });
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".sfit");
        project.Save(path);
        var loaded = SfitProject.Load(path);
        File.Delete(path);

        loaded.RecomputeFit();

        // IEC 62380 low-dissipation film resistor at half load: tR = 85 * 0.5, one phase at 40 °C
        // for all of the time, 365 cycles of 20 K a year.
        double piT = Math.Exp(1740 * (1.0 / 303 - 1.0 / (40 + 42.5 + 273)));
        double cycling = Math.Pow(365, 0.76) * Math.Pow(20, 0.68);
        double expected = 0.1 * (piT + 1.4e-3 * cycling);
        var fit = loaded.ComponentFitByDesignator();
        Assert.Equal(expected, fit["R1"], 9);
        Assert.Equal(5, fit["R2"]);          // a user-defined FIT wins over the model
        Assert.Equal(3, loaded.ComponentCount());
        Assert.Equal(expected + 5 + 2.5, loaded.TotalFit(), 9);
    }

    // The default mission profile (one phase at 40 °C all of the time) gives the FIT of that phase.
    [Fact]
    public void DefaultMissionProfileGivesTheFitOfOnePhaseAllTheTime()
    {
        SfitProject Bom() => new(new AppDataModel { Iec62380Data = new IEC62380_DataModel
        {
            Resistors = new List<IEC62380_ResistorModel> { new() { Designator = "R1", TypeId = IEC_62380_Resistors.Fixed_low_dissipation_film, OperatingPower = 0.125, RatedPower = 0.25 } },
        } });
        SfitProject byDefault = Bom(), bench = Bom();
        bench.Data.Iec62380Data.MissionProfile = Profile();

        byDefault.EnsureMissionProfile();
        byDefault.RecomputeFit();
        bench.RecomputeFit();

        Assert.Equal(bench.TotalFit(), byDefault.TotalFit(), 9);
    }

    [Fact]
    public void PartWithoutMissionProfileIsReportedNonFinite()
    {
        var project = new SfitProject(new AppDataModel { Iec62380Data = new IEC62380_DataModel
        {
            Resistors = new List<IEC62380_ResistorModel> { new() { Designator = "R1", TypeId = 0, OperatingPower = 0.1, RatedPower = 0.25 } },
        } });

        project.RecomputeFit();

        Assert.True(double.IsNaN(project.TotalFit()));
        Assert.Equal(new[] { "Resistor R1" }, project.NonFiniteComponents());
        Assert.Empty(project.ComponentFitByDesignator());
    }

    // IEC 62380: an aluminium non-solid electrolytic capacitor heats by 20 K times the squared ripple ratio.
    [Fact]
    public void AluminiumCapacitorRippleRiseIsTwentyTimesSquaredRatio()
    {
        Assert.Equal(5, IEC_62380_Capacitors.CalculateTc(IEC_62380_Capacitors.ALUMINIUM_NON_SOLID_ELECTROLYTE, 0, 5, 10), 9);
        Assert.Equal(0, IEC_62380_Capacitors.CalculateTc(IEC_62380_Capacitors.ALUMINIUM_NON_SOLID_ELECTROLYTE, 0, 0, 10), 9);
    }

    // An MQUAD package takes the PLCC/CLCC cycling factor in every IC family.
    [Fact]
    public void MquadPackageGetsTheCyclingFactor()
    {
        double expected = 0.021 * Math.Pow(44, 1.57);
        Assert.Equal(expected, IEC_62380_ICs_BICMOS.CalculateLambda3(IEC_62380_ICs_BICMOS.MQUAD, 44), 9);
        Assert.Equal(expected, IEC_62380_ICs_Bipolar.CalculateLambda3(IEC_62380_ICs_Bipolar.MQUAD, 44), 9);
        Assert.Equal(expected, IEC_62380_ICs_GaAs.CalculateLambda3(IEC_62380_ICs_GaAs.MQUAD, 44), 9);
        Assert.Equal(expected, IEC_62380_ICs_MOS_Asic.CalculateLambda3(IEC_62380_ICs_MOS_Asic.MQUAD, 44), 9);
    }

    // IEC 62380 displays: λ0 × (1 + 3e-3 × Σ πn·ΔT^0.68), the cycling weight converters use too.
    [Fact]
    public void DisplayCyclingUsesTheStandardCoefficient()
    {
        double cycling = Math.Pow(365, 0.76) * Math.Pow(20, 0.68);
        double fit = IEC_62380_Displays.ComputeFIT(IEC_62380_Displays.LCD_DISPLAY, new[] { 40.0 }, new[] { 1.0 }, new[] { 20.0 }, new[] { 365.0 }, new[] { false });
        Assert.Equal(1900 * (1 + 3e-3 * cycling), fit, 9);
    }

    // A JSON bill keeps every group of a family (an alias group adds to it) and reads back its own NaN output.
    [Fact]
    public void SfitJsonKeepsAliasGroupsAndReadsBackNaN()
    {
        var project = SfitJsonBridge.FromJson("""
            {"IEC62380":{"Components":{
              "Protection":[{"Designator":"F1","DefinedFailuresInTime":1}],
              "Fuse":[{"Designator":"F2","DefinedFailuresInTime":2}],
              "Resistor":[{"Designator":"R1","OperatingPower":"NaN"}]}}}
            """);
        Assert.Equal(new[] { "F1", "F2" }, project.Data.Iec62380Data.Protections.Select(p => p.Designator));

        var again = SfitJsonBridge.FromJson(SfitJsonBridge.ToJson(project));
        Assert.True(double.IsNaN(again.Data.Iec62380Data.Resistors.Single().OperatingPower!.Value));
        Assert.Equal(2, again.Data.Iec62380Data.Protections.Count);
    }
}
