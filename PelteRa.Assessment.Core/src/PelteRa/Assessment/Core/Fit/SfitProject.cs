/*
 * Wraps an AppDataModel that SfitCodec reads from and writes to disk or bytes, and runs
 * whole-project operations on its IEC 62380 part. These operations merge in another project's
 * parts, fill null collections and a default mission profile, recompute per-part FIT values,
 * rename designators, and total or index FIT per component. Every part family is a nullable list
 * on IEC62380_DataModel, and each operation walks those lists in a fixed order through small
 * generic helpers driven by getter and setter lambdas. Most operations return early, or yield zero
 * or an empty result, when Iec62380Data is null. RecomputeFit writes ComputedFailuresInTime, which
 * the totals and lookups prefer over DefinedFailuresInTime, so results read before it runs reflect
 * whatever computed values the model already held.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelteRa.Assessment.Core.Fit
{
    /// <summary>
    /// Holds one AppDataModel by reference and reads or changes it in place, so edits made here are
    /// seen by any other holder of the same model object.
    /// </summary>
    public sealed class SfitProject
    {
        public AppDataModel Data { get; }

        /// <summary>
        /// Written only by TranslateDesignators, which clears it before adding, so after each call
        /// it holds just that run's entries; the list object itself is never replaced.
        /// </summary>
        public List<DesignatorLogEntry> DesignatorLog { get; } = new List<DesignatorLogEntry>();

        /// <summary>
        /// Stores the model as given; every instance method below dereferences Data, so a null
        /// model makes them throw.
        /// </summary>
        public SfitProject(AppDataModel data)
        {
            Data = data;
        }

        public static SfitProject Load(string path)
        {
            // Parsing is left to SfitCodec and nothing is normalised here, so family lists may
            // still be null until EnsureCollections runs.
            return new SfitProject(SfitCodec.Load(path));
        }

        public static SfitProject FromBytes(byte[] bytes)
        {
            return new SfitProject(SfitCodec.Deserialize(bytes));
        }

        /// <summary>
        /// Normalises before writing, so the saved model has a non-null list for every family and
        /// has its active mission profile inside MissionProfiles.
        /// </summary>
        public void Save(string path)
        {
            EnsureCollections();
            SfitCodec.Save(Data, path);
        }

        /// <summary>
        /// Serialises Data as it stands; unlike Save it does not call EnsureCollections, so null
        /// lists and an unregistered active profile reach the codec unchanged.
        /// </summary>
        public byte[] ToBytes()
        {
            return SfitCodec.Serialize(Data);
        }

        public void MergeFrom(SfitProject other)
        {
            // A project without IEC 62380 data has nothing to contribute, so this project is left
            // exactly as it was, not even gaining an empty model.
            IEC62380_DataModel src = other.Data.Iec62380Data;
            if (src == null)
            {
                return;
            }

            // An empty model is created on demand so the other project's parts have somewhere to
            // go.
            IEC62380_DataModel dst = Data.Iec62380Data ?? (Data.Iec62380Data = new IEC62380_DataModel());
            // Mission data is replaced, not combined: a non-null profile or profile list from the
            // other project overwrites this one's, while a null leaves this one's in place.
            if (src.MissionProfile != null)
            {
                dst.MissionProfile = src.MissionProfile;
            }
            if (src.MissionProfiles != null)
            {
                dst.MissionProfiles = src.MissionProfiles;
            }
            // Part lists are appended with no check on designators, so merging two projects that
            // both contain R1 leaves two R1 entries, and the designator maps below then keep only
            // the later one.
            dst.Resistors = Concat(dst.Resistors, src.Resistors);
            dst.Capacitors = Concat(dst.Capacitors, src.Capacitors);
            dst.Diodes = Concat(dst.Diodes, src.Diodes);
            dst.Inductors = Concat(dst.Inductors, src.Inductors);
            dst.Transistors = Concat(dst.Transistors, src.Transistors);
            dst.Optocouplers = Concat(dst.Optocouplers, src.Optocouplers);
            dst.Optoelectronics = Concat(dst.Optoelectronics, src.Optoelectronics);
            dst.IntegratedCircuits = Concat(dst.IntegratedCircuits, src.IntegratedCircuits);
            dst.SwitchesKeyboards = Concat(dst.SwitchesKeyboards, src.SwitchesKeyboards);
            dst.Connectors = Concat(dst.Connectors, src.Connectors);
            dst.Relays = Concat(dst.Relays, src.Relays);
            dst.Protections = Concat(dst.Protections, src.Protections);
            dst.Converters = Concat(dst.Converters, src.Converters);
            dst.Displays = Concat(dst.Displays, src.Displays);
            dst.DiskDrives = Concat(dst.DiskDrives, src.DiskDrives);
            dst.MicrowavePiezoelectrics = Concat(dst.MicrowavePiezoelectrics, src.MicrowavePiezoelectrics);
            dst.Pcbs = Concat(dst.Pcbs, src.Pcbs);
            dst.Lamps = Concat(dst.Lamps, src.Lamps);
            dst.Generic = Concat(dst.Generic, src.Generic);
        }

        /// <summary>
        /// Builds a new list only when both inputs exist and the second has items; otherwise it
        /// returns one input itself. E.g. a=[R1], b=[] returns a; a=null, b=[C1] returns b, so the
        /// destination then shares that very list object with the other project and later edits on
        /// either side show in both.
        /// </summary>
        private static IList<T> Concat<T>(IList<T> a, IList<T> b)
        {
            if (b == null || b.Count == 0)
            {
                return a;
            }
            if (a == null)
            {
                return b;
            }
            List<T> result = new List<T>(a);
            result.AddRange(b);
            return result;
        }

        public void EnsureCollections()
        {
            // Creates the data model when absent, so after this call Iec62380Data is never null.
            IEC62380_DataModel model = Data.Iec62380Data ?? (Data.Iec62380Data = new IEC62380_DataModel());
            // MissionProfiles is always rebuilt as a fresh List copy, even when it was non-null,
            // so the Add below works on a list owned by this model even if the loaded list was a
            // fixed-size array or was shared through MergeFrom.
            model.MissionProfiles = model.MissionProfiles == null
                ? new List<IEC62380_MissionProfileModel>()
                : new List<IEC62380_MissionProfileModel>(model.MissionProfiles);
            // Each null family list becomes an empty list; non-null lists are kept as the same
            // object, not copied.
            if (model.Resistors == null) { model.Resistors = new List<IEC62380_ResistorModel>(); }
            if (model.Capacitors == null) { model.Capacitors = new List<IEC62380_CapacitorModel>(); }
            if (model.Diodes == null) { model.Diodes = new List<IEC62380_DiodeModel>(); }
            if (model.Inductors == null) { model.Inductors = new List<IEC62380_InductorModel>(); }
            if (model.Transistors == null) { model.Transistors = new List<IEC62380_TransistorModel>(); }
            if (model.Optocouplers == null) { model.Optocouplers = new List<IEC62380_OptocouplerModel>(); }
            if (model.Optoelectronics == null) { model.Optoelectronics = new List<IEC62380_OptoelectronicsModel>(); }
            if (model.IntegratedCircuits == null) { model.IntegratedCircuits = new List<IEC62380_IntegratedCircuitModel>(); }
            if (model.SwitchesKeyboards == null) { model.SwitchesKeyboards = new List<IEC62380_SwitchAndKeyboardModel>(); }
            if (model.Connectors == null) { model.Connectors = new List<IEC62380_ConnectorModel>(); }
            if (model.Relays == null) { model.Relays = new List<IEC62380_RelayModel>(); }
            if (model.Protections == null) { model.Protections = new List<IEC62380_ProtectionModel>(); }
            if (model.Converters == null) { model.Converters = new List<IEC62380_ConverterModel>(); }
            if (model.Displays == null) { model.Displays = new List<IEC62380_DisplayModel>(); }
            if (model.DiskDrives == null) { model.DiskDrives = new List<IEC62380_DiskDriveModel>(); }
            if (model.MicrowavePiezoelectrics == null) { model.MicrowavePiezoelectrics = new List<IEC62380_MicrowavePiezoelectricModel>(); }
            if (model.Pcbs == null) { model.Pcbs = new List<IEC62380_PcbModel>(); }
            if (model.Lamps == null) { model.Lamps = new List<IEC62380_LampModel>(); }
            if (model.Generic == null) { model.Generic = new List<IEC62380_GenericModel>(); }

            // The active profile gets non-null phase and cycle lists and is registered in
            // MissionProfiles unless a profile with the same Name is already there. Matching is by
            // name alone, so an edited profile sharing a name with a listed one is not added, and
            // two null names count as a match.
            IEC62380_MissionProfileModel mp = model.MissionProfile;
            if (mp != null)
            {
                if (mp.ThermalCycles == null) { mp.ThermalCycles = new List<IEC62380_ThermalCycleModel>(); }
                if (mp.ThermalPhases == null) { mp.ThermalPhases = new List<IEC62380_ThermalPhaseModel>(); }
                if (!model.MissionProfiles.Any(p => p.Name == mp.Name))
                {
                    model.MissionProfiles.Add(mp);
                }
            }
        }

        /// <summary>
        /// Adds a default profile only when a data model exists but has no profile; an existing
        /// profile is never replaced. The default is a single phase at Tamb 40 running all the time
        /// (Tau 100 percent), and a single active cycle with DT 20 and N 365.
        /// </summary>
        public void EnsureMissionProfile()
        {
            IEC62380_DataModel model = Data.Iec62380Data;
            // Never creates Iec62380Data, and never adds the new profile to MissionProfiles;
            // EnsureCollections does that when it next runs, e.g. during Save.
            if (model == null || model.MissionProfile != null)
            {
                return;
            }

            model.MissionProfile = new IEC62380_MissionProfileModel
            {
                Name = "Generic ground-benign",
                ThermalPhases = new List<IEC62380_ThermalPhaseModel>
                {
                    new IEC62380_ThermalPhaseModel { Tamb = 40, Tau = 100 }
                },
                ThermalCycles = new List<IEC62380_ThermalCycleModel>
                {
                    new IEC62380_ThermalCycleModel { DT = 20, N = 365, Dormant = false }
                }
            };
        }

        public void RecomputeFit()
        {
            // Without a data model there is nothing to compute, and no model is created.
            IEC62380_DataModel model = Data.Iec62380Data;
            if (model == null)
            {
                return;
            }
            // The mission arrays are built once from the active profile and captured by every
            // calculator lambda below.
            MissionArrays mission = MissionArrays.From(model.MissionProfile);

            // For each family, a part with DefinedFailuresInTime keeps that value as its computed
            // one, and only parts without it go through the calculator. E.g. defined 5 gives
            // computed 5 with no calculator call; defined null and a calculator result of 12.3
            // gives computed 12.3.
            Recompute(model.Resistors, m => m.DefinedFailuresInTime, (m, v) => m.ComputedFailuresInTime = v,
                m => Iec62380FitCalculator.Resistor(m, mission));
            Recompute(model.Capacitors, m => m.DefinedFailuresInTime, (m, v) => m.ComputedFailuresInTime = v,
                m => Iec62380FitCalculator.Capacitor(m, mission));
            Recompute(model.Diodes, m => m.DefinedFailuresInTime, (m, v) => m.ComputedFailuresInTime = v,
                m => Iec62380FitCalculator.Diode(m, mission));
            Recompute(model.Inductors, m => m.DefinedFailuresInTime, (m, v) => m.ComputedFailuresInTime = v,
                m => Iec62380FitCalculator.Inductor(m, mission));
            Recompute(model.Transistors, m => m.DefinedFailuresInTime, (m, v) => m.ComputedFailuresInTime = v,
                m => Iec62380FitCalculator.Transistor(m, mission));
            Recompute(model.Optocouplers, m => m.DefinedFailuresInTime, (m, v) => m.ComputedFailuresInTime = v,
                m => Iec62380FitCalculator.Optocoupler(m, mission));
            Recompute(model.Optoelectronics, m => m.DefinedFailuresInTime, (m, v) => m.ComputedFailuresInTime = v,
                m => Iec62380FitCalculator.Optoelectronics(m, mission));
            Recompute(model.IntegratedCircuits, m => m.DefinedFailuresInTime, (m, v) => m.ComputedFailuresInTime = v,
                m => Iec62380FitCalculator.IntegratedCircuit(m, mission));
            Recompute(model.SwitchesKeyboards, m => m.DefinedFailuresInTime, (m, v) => m.ComputedFailuresInTime = v,
                m => Iec62380FitCalculator.SwitchAndKeyboard(m, mission));
            Recompute(model.Connectors, m => m.DefinedFailuresInTime, (m, v) => m.ComputedFailuresInTime = v,
                m => Iec62380FitCalculator.Connector(m, mission));
            Recompute(model.Relays, m => m.DefinedFailuresInTime, (m, v) => m.ComputedFailuresInTime = v,
                m => Iec62380FitCalculator.Relay(m, mission));
            Recompute(model.Protections, m => m.DefinedFailuresInTime, (m, v) => m.ComputedFailuresInTime = v,
                m => Iec62380FitCalculator.Protection(m, mission));
            Recompute(model.Converters, m => m.DefinedFailuresInTime, (m, v) => m.ComputedFailuresInTime = v,
                m => Iec62380FitCalculator.Converter(m, mission));
            Recompute(model.Displays, m => m.DefinedFailuresInTime, (m, v) => m.ComputedFailuresInTime = v,
                m => Iec62380FitCalculator.Display(m, mission));
            Recompute(model.DiskDrives, m => m.DefinedFailuresInTime, (m, v) => m.ComputedFailuresInTime = v,
                m => Iec62380FitCalculator.DiskDrive(m, mission));
            Recompute(model.MicrowavePiezoelectrics, m => m.DefinedFailuresInTime, (m, v) => m.ComputedFailuresInTime = v,
                m => Iec62380FitCalculator.MicrowavePiezoelectric(m, mission));
            Recompute(model.Pcbs, m => m.DefinedFailuresInTime, (m, v) => m.ComputedFailuresInTime = v,
                m => Iec62380FitCalculator.Pcb(m, mission));
            // Generic parts are not recomputed; every reader below takes only their
            // DefinedFailuresInTime.
            Recompute(model.Lamps, m => m.DefinedFailuresInTime, (m, v) => m.ComputedFailuresInTime = v,
                m => Iec62380FitCalculator.Lamp(m, mission));
        }

        public void TranslateDesignators()
        {
            IEC62380_DataModel model = Data.Iec62380Data;
            if (model == null)
            {
                return;
            }

            // Ordinal comparison, so R1 and r1 count as different designators.
            HashSet<string> taken = new HashSet<string>(StringComparer.Ordinal);
            // Every existing designator, Generic included, is collected before any is changed, so
            // the set handed to the converter already holds the designators of all families,
            // including those handled later in the order.
            Seed(model.Resistors, m => m.Designator, taken);
            Seed(model.Capacitors, m => m.Designator, taken);
            Seed(model.Diodes, m => m.Designator, taken);
            Seed(model.Inductors, m => m.Designator, taken);
            Seed(model.Transistors, m => m.Designator, taken);
            Seed(model.Optocouplers, m => m.Designator, taken);
            Seed(model.Optoelectronics, m => m.Designator, taken);
            Seed(model.IntegratedCircuits, m => m.Designator, taken);
            Seed(model.SwitchesKeyboards, m => m.Designator, taken);
            Seed(model.Connectors, m => m.Designator, taken);
            Seed(model.Relays, m => m.Designator, taken);
            Seed(model.Protections, m => m.Designator, taken);
            Seed(model.Converters, m => m.Designator, taken);
            Seed(model.Displays, m => m.Designator, taken);
            Seed(model.DiskDrives, m => m.Designator, taken);
            Seed(model.MicrowavePiezoelectrics, m => m.Designator, taken);
            Seed(model.Pcbs, m => m.Designator, taken);
            Seed(model.Lamps, m => m.Designator, taken);
            Seed(model.Generic, m => m.Designator, taken);

            // Cleared after seeding and before translating, so the log holds only the changes of
            // this run.
            DesignatorLog.Clear();

            // Families are converted in this fixed order against one shared set; Generic parts are
            // seeded above but never translated. The label passed with each family matches the
            // family names used by ComponentInfoByDesignator and NonFiniteComponents.
            Translate(model.Resistors, "Resistor", taken, m => m.Designator, (m, v) => m.Designator = v);
            Translate(model.Capacitors, "Capacitor", taken, m => m.Designator, (m, v) => m.Designator = v);
            Translate(model.Diodes, "Diode", taken, m => m.Designator, (m, v) => m.Designator = v);
            Translate(model.Inductors, "Inductor", taken, m => m.Designator, (m, v) => m.Designator = v);
            Translate(model.Transistors, "Transistor", taken, m => m.Designator, (m, v) => m.Designator = v);
            Translate(model.Optocouplers, "Optocoupler", taken, m => m.Designator, (m, v) => m.Designator = v);
            Translate(model.Optoelectronics, "Optoelectronics", taken, m => m.Designator, (m, v) => m.Designator = v);
            Translate(model.IntegratedCircuits, "IntegratedCircuit", taken, m => m.Designator, (m, v) => m.Designator = v);
            Translate(model.SwitchesKeyboards, "SwitchKeyboard", taken, m => m.Designator, (m, v) => m.Designator = v);
            Translate(model.Connectors, "Connector", taken, m => m.Designator, (m, v) => m.Designator = v);
            Translate(model.Relays, "Relay", taken, m => m.Designator, (m, v) => m.Designator = v);
            Translate(model.Protections, "Protection", taken, m => m.Designator, (m, v) => m.Designator = v);
            Translate(model.Converters, "Converter", taken, m => m.Designator, (m, v) => m.Designator = v);
            Translate(model.Displays, "Display", taken, m => m.Designator, (m, v) => m.Designator = v);
            Translate(model.DiskDrives, "DiskDrive", taken, m => m.Designator, (m, v) => m.Designator = v);
            Translate(model.MicrowavePiezoelectrics, "MicrowavePiezoelectric", taken, m => m.Designator, (m, v) => m.Designator = v);
            Translate(model.Pcbs, "Pcb", taken, m => m.Designator, (m, v) => m.Designator = v);
            Translate(model.Lamps, "Lamp", taken, m => m.Designator, (m, v) => m.Designator = v);
        }

        /// <summary>
        /// Adds every non-empty designator; null or empty ones are skipped, and duplicates collapse
        /// into one set entry.
        /// </summary>
        private static void Seed<T>(IList<T> list, Func<T, string> get, ISet<string> taken)
        {
            if (list == null)
            {
                return;
            }
            foreach (T item in list)
            {
                string d = get(item);
                if (!string.IsNullOrEmpty(d))
                {
                    taken.Add(d);
                }
            }
        }

        private void Translate<T>(IList<T> list, string type, ISet<string> taken,
            Func<T, string> get, Action<T, string> set)
        {
            if (list == null)
            {
                return;
            }
            foreach (T item in list)
            {
                string current = get(item);
                // Parts without a designator are neither converted nor logged.
                if (string.IsNullOrEmpty(current))
                {
                    continue;
                }
                // The converter gets the current designator, the family label and the shared set;
                // a null entry leaves the designator as it is and logs nothing.
                var (converted, entry) = SafeFitDesignators.Convert(current, type, taken, "");
                // The new name is written only together with its log entry, so the log and the
                // model stay in step.
                if (entry != null)
                {
                    set(item, converted);
                    DesignatorLog.Add(entry);
                }
            }
        }

        public double TotalFit()
        {
            IEC62380_DataModel model = Data.Iec62380Data;
            if (model == null)
            {
                // No data model yields 0, the same as an empty project.
                return 0;
            }
            // Each part counts its computed FIT, else its defined FIT, else 0; Generic parts count
            // only their defined FIT. E.g. a resistor computed at 2.5, a capacitor with only a
            // defined 1.0 and a Generic with none give 3.5. Non-finite values are not filtered, so
            // one NaN part makes the whole total NaN; NonFiniteComponents lists such parts.
            return 0
                + Sum(model.Resistors, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime)
                + Sum(model.Capacitors, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime)
                + Sum(model.Diodes, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime)
                + Sum(model.Inductors, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime)
                + Sum(model.Transistors, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime)
                + Sum(model.Optocouplers, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime)
                + Sum(model.Optoelectronics, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime)
                + Sum(model.IntegratedCircuits, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime)
                + Sum(model.SwitchesKeyboards, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime)
                + Sum(model.Connectors, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime)
                + Sum(model.Relays, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime)
                + Sum(model.Protections, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime)
                + Sum(model.Converters, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime)
                + Sum(model.Displays, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime)
                + Sum(model.DiskDrives, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime)
                + Sum(model.MicrowavePiezoelectrics, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime)
                + Sum(model.Pcbs, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime)
                + Sum(model.Lamps, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime)
                + Sum(model.Generic, m => m.DefinedFailuresInTime);
        }

        public int ComponentCount()
        {
            IEC62380_DataModel model = Data.Iec62380Data;
            if (model == null)
            {
                return 0;
            }
            // Counts every list entry, including parts with empty designators that the designator
            // maps skip, so this can exceed the Count of those maps.
            return Count(model.Resistors) + Count(model.Capacitors) + Count(model.Diodes)
                + Count(model.Inductors) + Count(model.Transistors) + Count(model.Optocouplers)
                + Count(model.Optoelectronics) + Count(model.IntegratedCircuits) + Count(model.SwitchesKeyboards)
                + Count(model.Connectors) + Count(model.Relays) + Count(model.Protections)
                + Count(model.Converters) + Count(model.Displays) + Count(model.DiskDrives)
                + Count(model.MicrowavePiezoelectrics) + Count(model.Pcbs) + Count(model.Lamps)
                + Count(model.Generic);
        }

        private static int Count<T>(IList<T> list)
        {
            return list == null ? 0 : list.Count;
        }

        public IReadOnlyDictionary<string, double> ComponentFitByDesignator()
        {
            // Ordinal keys, matching the comparison used when designators are translated.
            Dictionary<string, double> map = new Dictionary<string, double>(StringComparer.Ordinal);
            IEC62380_DataModel model = Data.Iec62380Data;
            if (model == null)
            {
                return map;
            }
            void Add<T>(IList<T> list, Func<T, string> des, Func<T, double?> eff)
            {
                if (list == null)
                {
                    return;
                }
                foreach (T item in list)
                {
                    string d = des(item);
                    // Parts without a designator cannot be keyed and are left out.
                    if (string.IsNullOrEmpty(d))
                    {
                        continue;
                    }
                    // A part with no FIT is kept with value 0, while a NaN or infinite FIT leaves
                    // the designator out of the map entirely.
                    double fit = eff(item) ?? 0;
                    if (double.IsFinite(fit))
                    {
                        // Indexer assignment, so a designator repeated within or across families
                        // keeps the value of the last one in this call order, with no error.
                        map[d] = fit;
                    }
                }
            }
            Add(model.Resistors, m => m.Designator, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime);
            Add(model.Capacitors, m => m.Designator, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime);
            Add(model.Diodes, m => m.Designator, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime);
            Add(model.Inductors, m => m.Designator, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime);
            Add(model.Transistors, m => m.Designator, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime);
            Add(model.Optocouplers, m => m.Designator, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime);
            Add(model.Optoelectronics, m => m.Designator, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime);
            Add(model.IntegratedCircuits, m => m.Designator, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime);
            Add(model.SwitchesKeyboards, m => m.Designator, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime);
            Add(model.Connectors, m => m.Designator, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime);
            Add(model.Relays, m => m.Designator, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime);
            Add(model.Protections, m => m.Designator, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime);
            Add(model.Converters, m => m.Designator, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime);
            Add(model.Displays, m => m.Designator, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime);
            Add(model.DiskDrives, m => m.Designator, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime);
            Add(model.MicrowavePiezoelectrics, m => m.Designator, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime);
            Add(model.Pcbs, m => m.Designator, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime);
            Add(model.Lamps, m => m.Designator, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime);
            // Generic parts contribute their defined FIT only, since RecomputeFit never sets a
            // computed value for them.
            Add(model.Generic, m => m.Designator, m => m.DefinedFailuresInTime);
            return map;
        }

        public IReadOnlyDictionary<string, ComponentInfo> ComponentInfoByDesignator()
        {
            // Same keying as ComponentFitByDesignator, but each value also carries the family
            // label, type id and environment id.
            Dictionary<string, ComponentInfo> map = new Dictionary<string, ComponentInfo>(StringComparer.Ordinal);
            IEC62380_DataModel model = Data.Iec62380Data;
            if (model == null)
            {
                return map;
            }
            void Add<T>(string family, IList<T> list, Func<T, string> des, Func<T, int?> typeId,
                Func<T, int?> env, Func<T, double?> eff)
            {
                if (list == null)
                {
                    return;
                }
                foreach (T item in list)
                {
                    string d = des(item);
                    if (string.IsNullOrEmpty(d))
                    {
                        continue;
                    }
                    // Unlike ComponentFitByDesignator, a non-finite FIT is stored as is; a missing
                    // FIT becomes 0, and a repeated designator again keeps the last entry.
                    map[d] = new ComponentInfo(family, typeId(item), env(item), eff(item) ?? 0);
                }
            }
            // The environment id comes from EnvironmentId for diodes, transistors, optocouplers
            // and protections, from ElectricalEnvironmentId for integrated circuits, and is null
            // for every other family; optocouplers and Generic parts carry no type id.
            Add("Resistor", model.Resistors, m => m.Designator, m => m.TypeId, m => null, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime);
            Add("Capacitor", model.Capacitors, m => m.Designator, m => m.TypeId, m => null, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime);
            Add("Diode", model.Diodes, m => m.Designator, m => m.TypeId, m => m.EnvironmentId, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime);
            Add("Inductor", model.Inductors, m => m.Designator, m => m.TypeId, m => null, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime);
            Add("Transistor", model.Transistors, m => m.Designator, m => m.TypeId, m => m.EnvironmentId, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime);
            Add("Optocoupler", model.Optocouplers, m => m.Designator, m => null, m => m.EnvironmentId, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime);
            Add("Optoelectronics", model.Optoelectronics, m => m.Designator, m => m.TypeId, m => null, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime);
            Add("IntegratedCircuit", model.IntegratedCircuits, m => m.Designator, m => m.TypeId, m => m.ElectricalEnvironmentId, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime);
            Add("SwitchKeyboard", model.SwitchesKeyboards, m => m.Designator, m => m.TypeId, m => null, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime);
            Add("Connector", model.Connectors, m => m.Designator, m => m.TypeId, m => null, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime);
            Add("Relay", model.Relays, m => m.Designator, m => m.TypeId, m => null, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime);
            Add("Protection", model.Protections, m => m.Designator, m => m.TypeId, m => m.EnvironmentId, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime);
            Add("Converter", model.Converters, m => m.Designator, m => m.TypeId, m => null, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime);
            Add("Display", model.Displays, m => m.Designator, m => m.TypeId, m => null, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime);
            Add("DiskDrive", model.DiskDrives, m => m.Designator, m => m.TypeId, m => null, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime);
            Add("MicrowavePiezoelectric", model.MicrowavePiezoelectrics, m => m.Designator, m => m.TypeId, m => null, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime);
            Add("Pcb", model.Pcbs, m => m.Designator, m => m.TypeId, m => null, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime);
            Add("Lamp", model.Lamps, m => m.Designator, m => m.TypeId, m => null, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime);
            Add("Generic", model.Generic, m => m.Designator, m => null, m => null, m => m.DefinedFailuresInTime);
            return map;
        }

        public IReadOnlyList<string> NonFiniteComponents()
        {
            // Returned empty both when there is no data model and when every FIT is finite.
            List<string> bad = new List<string>();
            IEC62380_DataModel model = Data.Iec62380Data;
            if (model == null)
            {
                return bad;
            }
            void Check<T>(string family, IList<T> list, Func<T, double?> eff, Func<T, string> des)
            {
                if (list == null)
                {
                    return;
                }
                foreach (T item in list)
                {
                    // A missing FIT counts as 0 and is not reported; only NaN or infinity is.
                    if (!double.IsFinite(eff(item) ?? 0))
                    {
                        // Entries read as family and designator, e.g. Diode D3; a null designator
                        // shows as ?, while an empty one leaves only the family and a space. Parts
                        // are not skipped for lacking a designator, unlike the maps above.
                        bad.Add(family + " " + (des(item) ?? "?"));
                    }
                }
            }
            Check("Resistor", model.Resistors, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime, m => m.Designator);
            Check("Capacitor", model.Capacitors, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime, m => m.Designator);
            Check("Diode", model.Diodes, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime, m => m.Designator);
            Check("Inductor", model.Inductors, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime, m => m.Designator);
            Check("Transistor", model.Transistors, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime, m => m.Designator);
            Check("Optocoupler", model.Optocouplers, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime, m => m.Designator);
            Check("Optoelectronics", model.Optoelectronics, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime, m => m.Designator);
            Check("IntegratedCircuit", model.IntegratedCircuits, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime, m => m.Designator);
            Check("SwitchKeyboard", model.SwitchesKeyboards, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime, m => m.Designator);
            Check("Connector", model.Connectors, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime, m => m.Designator);
            Check("Relay", model.Relays, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime, m => m.Designator);
            Check("Protection", model.Protections, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime, m => m.Designator);
            Check("Converter", model.Converters, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime, m => m.Designator);
            Check("Display", model.Displays, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime, m => m.Designator);
            Check("DiskDrive", model.DiskDrives, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime, m => m.Designator);
            Check("MicrowavePiezoelectric", model.MicrowavePiezoelectrics, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime, m => m.Designator);
            Check("Pcb", model.Pcbs, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime, m => m.Designator);
            Check("Lamp", model.Lamps, m => m.ComputedFailuresInTime ?? m.DefinedFailuresInTime, m => m.Designator);
            Check("Generic", model.Generic, m => m.DefinedFailuresInTime, m => m.Designator);
            return bad;
        }

        /// <summary>
        /// The ?? evaluates compute only when defined is null, so calculators are never called for
        /// parts with a defined FIT; the result is always written, replacing any earlier computed
        /// value.
        /// </summary>
        private static void Recompute<T>(IList<T> list, Func<T, double?> defined,
            Action<T, double?> setComputed, Func<T, double> compute)
        {
            if (list == null)
            {
                return;
            }
            foreach (T item in list)
            {
                setComputed(item, defined(item) ?? compute(item));
            }
        }

        /// <summary>
        /// Null lists and null values add 0, while NaN or infinity passes straight into the result.
        /// </summary>
        private static double Sum<T>(IList<T> list, Func<T, double?> value)
        {
            if (list == null)
            {
                return 0;
            }
            return list.Sum(m => value(m) ?? 0);
        }
    }
}
