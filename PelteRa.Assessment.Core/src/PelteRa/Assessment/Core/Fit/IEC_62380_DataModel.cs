/*
 * Defines the serializable shapes for IEC 62380 reliability data: a root model holding mission
 * profiles and a separate list per component category, plus the component and thermal-profile
 * types those lists contain. Every type is a sealed MessagePack object with integer keys, so each
 * instance is written as an array whose slot positions are the Key numbers rather than property
 * names. No type has constructors or logic. Every reference or nullable property starts as null
 * and stays null unless the caller or the deserializer sets it. Most component types begin with
 * the same five keys (designator, description, type id, defined and computed failures in time)
 * before their own fields.
 */
using System.Collections.Generic;
using MessagePack;

namespace PelteRa.Assessment.Core.Fit
{
    /// <summary>
    /// Represents the data model for IEC 62380 fit calculations, holding the mission profiles and the
    /// component data used to evaluate the reliability of electronic equipment.
    /// </summary>
    /// <remarks>IEC62380_DataModel aggregates the mission profiles and one list per component category.
    /// Each component entry carries its designator, description, the parameters of its category and the defined
    /// or computed failures in time.</remarks>
    [MessagePackObject(false)]
    public sealed class IEC62380_DataModel
    {
        /// <summary>
        /// Keys fix positions in the serialized array, so renumbering or reusing a key in this
        /// class breaks reading of data already written; a new property needs an unused key.
        /// </summary>
        [Key(0)]
        public IList<IEC62380_MissionProfileModel> MissionProfiles { get; set; }

        /// <summary>
        /// Each category list is null until assigned, since the class has no initializers, so code
        /// walking the categories has to handle null as well as an empty list.
        /// </summary>
        [Key(1)]
        public IList<IEC62380_ResistorModel> Resistors { get; set; }

        [Key(2)]
        public IList<IEC62380_CapacitorModel> Capacitors { get; set; }

        [Key(3)]
        public IList<IEC62380_DiodeModel> Diodes { get; set; }

        [Key(4)]
        public IList<IEC62380_InductorModel> Inductors { get; set; }

        [Key(5)]
        public IList<IEC62380_TransistorModel> Transistors { get; set; }

        [Key(6)]
        public IList<IEC62380_OptocouplerModel> Optocouplers { get; set; }

        [Key(7)]
        public IList<IEC62380_OptoelectronicsModel> Optoelectronics { get; set; }

        [Key(8)]
        public IList<IEC62380_IntegratedCircuitModel> IntegratedCircuits { get; set; }

        [Key(9)]
        public IList<IEC62380_SwitchAndKeyboardModel> SwitchesKeyboards { get; set; }

        [Key(10)]
        public IList<IEC62380_ConnectorModel> Connectors { get; set; }

        [Key(11)]
        public IList<IEC62380_RelayModel> Relays { get; set; }

        [Key(12)]
        public IList<IEC62380_ProtectionModel> Protections { get; set; }

        [Key(13)]
        public IList<IEC62380_ConverterModel> Converters { get; set; }

        [Key(14)]
        public IList<IEC62380_DisplayModel> Displays { get; set; }

        [Key(15)]
        public IList<IEC62380_DiskDriveModel> DiskDrives { get; set; }

        [Key(16)]
        public IList<IEC62380_MicrowavePiezoelectricModel> MicrowavePiezoelectrics { get; set; }

        [Key(17)]
        public IList<IEC62380_PcbModel> Pcbs { get; set; }

        [Key(18)]
        public IList<IEC62380_LampModel> Lamps { get; set; }

        [Key(19)]
        public IList<IEC62380_GenericModel> Generic { get; set; }

        /// <summary>
        /// This single profile is kept apart from the MissionProfiles list at key 0; nothing in
        /// this type links the two, so setting one does not change the other.
        /// </summary>
        [Key(20)]
        public IEC62380_MissionProfileModel MissionProfile { get; set; }
    }

    /// <summary>
    /// A named profile made of two independent lists, thermal cycles and thermal phases; the type
    /// does not relate entries of one list to entries of the other.
    /// </summary>
    [MessagePackObject(false)]
    public sealed class IEC62380_MissionProfileModel
    {
        /// <summary>
        /// Uses concrete List&lt;T&gt; rather than the IList&lt;T&gt; of the root model; like every
        /// list here it is null until set.
        /// </summary>
        [Key(0)]
        public List<IEC62380_ThermalCycleModel> ThermalCycles { get; set; }

        [Key(1)]
        public List<IEC62380_ThermalPhaseModel> ThermalPhases { get; set; }

        /// <summary>
        /// Name may be null, and nothing here keeps names unique among the profiles in a list.
        /// </summary>
        [Key(2)]
        public string Name { get; set; }
    }

    /// <summary>
    /// Tamb and Tau are non-nullable doubles, so an unset phase reads as 0 and 0 instead of null
    /// and cannot be told apart from real zero values.
    /// </summary>
    [MessagePackObject(false)]
    public sealed class IEC62380_ThermalPhaseModel
    {
        [Key(0)]
        public double Tamb { get; set; }

        [Key(1)]
        public double Tau { get; set; }
    }

    /// <summary>
    /// DT and N are non-nullable doubles and Dormant is a bool, so an unset cycle reads as 0, 0 and
    /// false rather than null.
    /// </summary>
    [MessagePackObject(false)]
    public sealed class IEC62380_ThermalCycleModel
    {
        [Key(0)]
        public double DT { get; set; }

        [Key(1)]
        public double N { get; set; }

        [Key(2)]
        public bool Dormant { get; set; }
    }

    /// <summary>
    /// Keys 0 to 4 follow the shared leading layout; keys 5 to 13 hold resistor-specific values,
    /// all nullable, so an absent parameter is written as nil rather than as zero.
    /// </summary>
    [MessagePackObject(false)]
    public sealed class IEC62380_ResistorModel
    {
        [Key(0)]
        public string Designator { get; set; }

        [Key(1)]
        public string Description { get; set; }

        [Key(2)]
        public int? TypeId { get; set; }

        /// <summary>
        /// Defined and computed failures in time are stored side by side; the model itself neither
        /// chooses between them nor derives one from the other.
        /// </summary>
        [Key(3)]
        public double? DefinedFailuresInTime { get; set; }

        [Key(4)]
        public double? ComputedFailuresInTime { get; set; }

        /// <summary>
        /// DeltaTemp appears only in the resistor, capacitor, diode, inductor, transistor,
        /// optocoupler (at key 4 there), optoelectronics and integrated circuit models.
        /// </summary>
        [Key(5)]
        public double? DeltaTemp { get; set; }

        [Key(6)]
        public double? OperatingPower { get; set; }

        [Key(7)]
        public double? RatedPower { get; set; }

        /// <summary>
        /// MaxTemp, ArrayNumber and AnnualTurns are int? while the fields around them are double?,
        /// so fractional values cannot be held in these three keys.
        /// </summary>
        [Key(8)]
        public int? MaxTemp { get; set; }

        [Key(9)]
        public int? ArrayNumber { get; set; }

        [Key(10)]
        public int? AnnualTurns { get; set; }

        [Key(11)]
        public double? ParallelResistance { get; set; }

        [Key(12)]
        public double? LinearResistance { get; set; }

        [Key(13)]
        public double? OperatingVoltage { get; set; }
    }

    /// <summary>
    /// Voltages come in applied and rated pairs for peak and ripple; the model stores them
    /// independently and does not check that an applied value stays within its rated one.
    /// </summary>
    [MessagePackObject(false)]
    public sealed class IEC62380_CapacitorModel
    {
        [Key(0)]
        public string Designator { get; set; }

        [Key(1)]
        public string Description { get; set; }

        [Key(2)]
        public int? TypeId { get; set; }

        [Key(3)]
        public double? DefinedFailuresInTime { get; set; }

        [Key(4)]
        public double? ComputedFailuresInTime { get; set; }

        [Key(5)]
        public double? DeltaTemp { get; set; }

        [Key(6)]
        public double? AppliedPeakVoltage { get; set; }

        [Key(7)]
        public double? RatedPeakVoltage { get; set; }

        [Key(8)]
        public double? AppliedRippleVoltage { get; set; }

        [Key(9)]
        public double? RatedRippleVoltage { get; set; }
    }

    /// <summary>
    /// UsageId, EnvironmentId and PackageId are integer ids whose meaning lies outside this type;
    /// they are stored unchecked, so any int, including an unknown id, round-trips unchanged.
    /// </summary>
    [MessagePackObject(false)]
    public sealed class IEC62380_DiodeModel
    {
        [Key(0)]
        public string Designator { get; set; }

        [Key(1)]
        public string Description { get; set; }

        [Key(2)]
        public int? TypeId { get; set; }

        [Key(3)]
        public double? DefinedFailuresInTime { get; set; }

        [Key(4)]
        public double? ComputedFailuresInTime { get; set; }

        [Key(5)]
        public double? DeltaTemp { get; set; }

        [Key(6)]
        public int? UsageId { get; set; }

        [Key(7)]
        public int? EnvironmentId { get; set; }

        [Key(8)]
        public int? PackageId { get; set; }

        /// <summary>
        /// DissipatedPower and ThermalResistance also appear in the transistor and optocoupler
        /// models, but key numbers are per type (9 and 10 here, 12 and 13 in transistors), so
        /// values must be mapped between types by name, not by key.
        /// </summary>
        [Key(9)]
        public double? DissipatedPower { get; set; }

        [Key(10)]
        public double? ThermalResistance { get; set; }
    }

    /// <summary>
    /// Adds only PowerLoss and RadiantSurface after the shared leading keys, both nullable doubles.
    /// </summary>
    [MessagePackObject(false)]
    public sealed class IEC62380_InductorModel
    {
        [Key(0)]
        public string Designator { get; set; }

        [Key(1)]
        public string Description { get; set; }

        [Key(2)]
        public int? TypeId { get; set; }

        [Key(3)]
        public double? DefinedFailuresInTime { get; set; }

        [Key(4)]
        public double? ComputedFailuresInTime { get; set; }

        [Key(5)]
        public double? DeltaTemp { get; set; }

        [Key(6)]
        public double? PowerLoss { get; set; }

        [Key(7)]
        public double? RadiantSurface { get; set; }
    }

    /// <summary>
    /// Holds limit pairs for Vds, Vgs and Vce as a maximum value and a minimum specified value; the
    /// type keeps whichever are provided and does not require a full set.
    /// </summary>
    [MessagePackObject(false)]
    public sealed class IEC62380_TransistorModel
    {
        [Key(0)]
        public string Designator { get; set; }

        [Key(1)]
        public string Description { get; set; }

        [Key(2)]
        public int? TypeId { get; set; }

        [Key(3)]
        public double? DefinedFailuresInTime { get; set; }

        [Key(4)]
        public double? ComputedFailuresInTime { get; set; }

        [Key(5)]
        public double? DeltaTemp { get; set; }

        [Key(6)]
        public double? MaxVds { get; set; }

        [Key(7)]
        public double? MinSpecVds { get; set; }

        [Key(8)]
        public double? MaxVgs { get; set; }

        [Key(9)]
        public double? MinSpecVgs { get; set; }

        [Key(10)]
        public double? MaxVce { get; set; }

        [Key(11)]
        public double? MinSpecVce { get; set; }

        [Key(12)]
        public double? DissipatedPower { get; set; }

        [Key(13)]
        public double? ThermalResistance { get; set; }

        /// <summary>
        /// PowerTypeId, EnvironmentId and PackageId follow the voltage and thermal fields at keys
        /// 14 to 16; these numbers must stay as they are for stored data to read back.
        /// </summary>
        [Key(14)]
        public int? PowerTypeId { get; set; }

        [Key(15)]
        public int? EnvironmentId { get; set; }

        [Key(16)]
        public int? PackageId { get; set; }
    }

    /// <summary>
    /// Unlike most component types it has no TypeId, so DefinedFailuresInTime and
    /// ComputedFailuresInTime sit at keys 2 and 3 instead of 3 and 4; code must not assume the
    /// shared key layout here.
    /// </summary>
    [MessagePackObject(false)]
    public sealed class IEC62380_OptocouplerModel
    {
        [Key(0)]
        public string Designator { get; set; }

        [Key(1)]
        public string Description { get; set; }

        [Key(2)]
        public double? DefinedFailuresInTime { get; set; }

        [Key(3)]
        public double? ComputedFailuresInTime { get; set; }

        [Key(4)]
        public double? DeltaTemp { get; set; }

        [Key(5)]
        public int? EnvironmentId { get; set; }

        [Key(6)]
        public int? PackageId { get; set; }

        [Key(7)]
        public double? AppliedVoltage { get; set; }

        [Key(8)]
        public double? InsulationVoltage { get; set; }

        [Key(9)]
        public double? DissipatedPower { get; set; }

        [Key(10)]
        public double? ThermalResistance { get; set; }
    }

    /// <summary>
    /// Carries both TypeId and SubtypeId, stored independently; nothing here ties a subtype to its
    /// type.
    /// </summary>
    [MessagePackObject(false)]
    public sealed class IEC62380_OptoelectronicsModel
    {
        [Key(0)]
        public string Designator { get; set; }

        [Key(1)]
        public string Description { get; set; }

        [Key(2)]
        public int? TypeId { get; set; }

        [Key(3)]
        public double? DefinedFailuresInTime { get; set; }

        [Key(4)]
        public double? ComputedFailuresInTime { get; set; }

        [Key(5)]
        public double? DeltaTemp { get; set; }

        [Key(6)]
        public double? Power { get; set; }

        [Key(7)]
        public double? OpticalPower { get; set; }

        [Key(8)]
        public double? Rth { get; set; }

        [Key(9)]
        public int? SubtypeId { get; set; }
    }

    /// <summary>
    /// The largest parameter set: package, package material, technology, cooling, substrate and
    /// electrical environment as integer ids, plus counts and a power figure, all nullable and
    /// keyed contiguously up to 15.
    /// </summary>
    [MessagePackObject(false)]
    public sealed class IEC62380_IntegratedCircuitModel
    {
        [Key(0)]
        public string Designator { get; set; }

        [Key(1)]
        public string Description { get; set; }

        [Key(2)]
        public int? TypeId { get; set; }

        [Key(3)]
        public double? DefinedFailuresInTime { get; set; }

        [Key(4)]
        public double? ComputedFailuresInTime { get; set; }

        [Key(5)]
        public double? DeltaTemp { get; set; }

        [Key(6)]
        public int? PackageId { get; set; }

        [Key(7)]
        public int? PackageMaterialId { get; set; }

        [Key(8)]
        public int? TechnologyId { get; set; }

        [Key(9)]
        public double? PowerDissipation { get; set; }

        [Key(10)]
        public int? CoolingId { get; set; }

        [Key(11)]
        public int? Pins { get; set; }

        [Key(12)]
        public int? TransistorNumber { get; set; }

        /// <summary>
        /// Year is a plain nullable int with no range check, so any value, including zero or a
        /// negative number, is kept as given.
        /// </summary>
        [Key(13)]
        public int? Year { get; set; }

        [Key(14)]
        public int? SubstrateId { get; set; }

        [Key(15)]
        public int? ElectricalEnvironmentId { get; set; }
    }

    /// <summary>
    /// Has no DeltaTemp, so its own fields start directly at key 5 with Type2Id and Contacts.
    /// </summary>
    [MessagePackObject(false)]
    public sealed class IEC62380_SwitchAndKeyboardModel
    {
        [Key(0)]
        public string Designator { get; set; }

        [Key(1)]
        public string Description { get; set; }

        [Key(2)]
        public int? TypeId { get; set; }

        [Key(3)]
        public double? DefinedFailuresInTime { get; set; }

        [Key(4)]
        public double? ComputedFailuresInTime { get; set; }

        [Key(5)]
        public int? Type2Id { get; set; }

        [Key(6)]
        public int? Contacts { get; set; }
    }

    /// <summary>
    /// Current comes as rated and operating values; nothing here compares them, so any ratio or
    /// limit check is left to the code that reads the model.
    /// </summary>
    [MessagePackObject(false)]
    public sealed class IEC62380_ConnectorModel
    {
        [Key(0)]
        public string Designator { get; set; }

        [Key(1)]
        public string Description { get; set; }

        [Key(2)]
        public int? TypeId { get; set; }

        [Key(3)]
        public double? DefinedFailuresInTime { get; set; }

        [Key(4)]
        public double? ComputedFailuresInTime { get; set; }

        [Key(5)]
        public int? MaterialId { get; set; }

        [Key(6)]
        public int? Contacts { get; set; }

        [Key(7)]
        public double? RatedCurrent { get; set; }

        [Key(8)]
        public double? OperatingCurrent { get; set; }
    }

    /// <summary>
    /// Contact counts, transient voltage and current and a cycle rate sit beside three id fields
    /// for enclosure, pollution and current type, with keys running contiguously from 0 to 12.
    /// </summary>
    [MessagePackObject(false)]
    public sealed class IEC62380_RelayModel
    {
        [Key(0)]
        public string Designator { get; set; }

        [Key(1)]
        public string Description { get; set; }

        [Key(2)]
        public int? TypeId { get; set; }

        [Key(3)]
        public double? DefinedFailuresInTime { get; set; }

        [Key(4)]
        public double? ComputedFailuresInTime { get; set; }

        [Key(5)]
        public int? ActiveContacts { get; set; }

        [Key(6)]
        public int? InverseContacts { get; set; }

        [Key(7)]
        public double? TransientVoltage { get; set; }

        [Key(8)]
        public double? TransientCurrent { get; set; }

        [Key(9)]
        public double? CycleRate { get; set; }

        [Key(10)]
        public int? EnclosureId { get; set; }

        [Key(11)]
        public int? PollutionId { get; set; }

        [Key(12)]
        public int? CurrentTypeId { get; set; }
    }

    /// <summary>
    /// Adds only an EnvironmentId after the shared leading keys.
    /// </summary>
    [MessagePackObject(false)]
    public sealed class IEC62380_ProtectionModel
    {
        [Key(0)]
        public string Designator { get; set; }

        [Key(1)]
        public string Description { get; set; }

        [Key(2)]
        public int? TypeId { get; set; }

        [Key(3)]
        public double? DefinedFailuresInTime { get; set; }

        [Key(4)]
        public double? ComputedFailuresInTime { get; set; }

        [Key(5)]
        public int? EnvironmentId { get; set; }
    }

    /// <summary>
    /// Connection counts are kept per method (solder, crimp, wrapped, press-fit) as separate
    /// nullable ints, so any total must be summed by the caller with null entries handled
    /// explicitly.
    /// </summary>
    [MessagePackObject(false)]
    public sealed class IEC62380_PcbModel
    {
        [Key(0)]
        public string Designator { get; set; }

        [Key(1)]
        public string Description { get; set; }

        [Key(2)]
        public int? TypeId { get; set; }

        [Key(3)]
        public double? DefinedFailuresInTime { get; set; }

        [Key(4)]
        public double? ComputedFailuresInTime { get; set; }

        [Key(5)]
        public int? Holes { get; set; }

        [Key(6)]
        public double? Area { get; set; }

        [Key(7)]
        public int? SolderConnections { get; set; }

        [Key(8)]
        public int? CrimpConnections { get; set; }

        [Key(9)]
        public int? WrappedConnections { get; set; }

        [Key(10)]
        public int? PressfitConnections { get; set; }

        [Key(11)]
        public double? TrackWidth { get; set; }

        [Key(12)]
        public int? Layers { get; set; }
    }

    /// <summary>
    /// Converters, displays, disk drives, lamps and microwave or piezoelectric parts carry only the
    /// five shared leading keys, with no category-specific parameters.
    /// </summary>
    [MessagePackObject(false)]
    public sealed class IEC62380_ConverterModel
    {
        [Key(0)]
        public string Designator { get; set; }

        [Key(1)]
        public string Description { get; set; }

        [Key(2)]
        public int? TypeId { get; set; }

        [Key(3)]
        public double? DefinedFailuresInTime { get; set; }

        [Key(4)]
        public double? ComputedFailuresInTime { get; set; }
    }

    [MessagePackObject(false)]
    public sealed class IEC62380_DisplayModel
    {
        [Key(0)]
        public string Designator { get; set; }

        [Key(1)]
        public string Description { get; set; }

        [Key(2)]
        public int? TypeId { get; set; }

        [Key(3)]
        public double? DefinedFailuresInTime { get; set; }

        [Key(4)]
        public double? ComputedFailuresInTime { get; set; }
    }

    [MessagePackObject(false)]
    public sealed class IEC62380_DiskDriveModel
    {
        [Key(0)]
        public string Designator { get; set; }

        [Key(1)]
        public string Description { get; set; }

        [Key(2)]
        public int? TypeId { get; set; }

        [Key(3)]
        public double? DefinedFailuresInTime { get; set; }

        [Key(4)]
        public double? ComputedFailuresInTime { get; set; }
    }

    [MessagePackObject(false)]
    public sealed class IEC62380_LampModel
    {
        [Key(0)]
        public string Designator { get; set; }

        [Key(1)]
        public string Description { get; set; }

        [Key(2)]
        public int? TypeId { get; set; }

        [Key(3)]
        public double? DefinedFailuresInTime { get; set; }

        [Key(4)]
        public double? ComputedFailuresInTime { get; set; }
    }

    /// <summary>
    /// Represents a model for microwave and piezoelectric component data.
    /// </summary>
    /// <remarks>The properties are serialized with indexed keys.</remarks>
    [MessagePackObject(false)]
    public sealed class IEC62380_MicrowavePiezoelectricModel
    {
        [Key(0)]
        public string Designator { get; set; }

        [Key(1)]
        public string Description { get; set; }

        [Key(2)]
        public int? TypeId { get; set; }

        [Key(3)]
        public double? DefinedFailuresInTime { get; set; }

        [Key(4)]
        public double? ComputedFailuresInTime { get; set; }
    }

    /// <summary>
    /// Has neither TypeId nor ComputedFailuresInTime; its defined failures in time keep key 3, the
    /// same number they use in most other component types.
    /// </summary>
    [MessagePackObject(false)]
    public sealed class IEC62380_GenericModel
    {
        [Key(0)]
        public string Designator { get; set; }

        [Key(1)]
        public string Description { get; set; }

        [Key(3)]
        public double? DefinedFailuresInTime { get; set; }
    }
}
