/*
 * Defines the data classes of an SFMEA project file and SfmeaProject, which wraps the root model.
 * The root holds int-keyed dictionaries, and items point into them by id, with SfmeaRefs.NoRefId
 * meaning no link. Save and ToBytes first run PrepareForSave. PrepareForSave fills null
 * collections, moves items whose function or diagnostic id has no match to a fallback, and
 * recomputes each item's SinglePointFit and each function's Lambda.
 */
namespace PelteRa.Assessment.Core.Fmea;

/// <summary>
/// Root payload of an SFMEA project file.
/// </summary>
public sealed class ProjectFileModel
{
    public int FileVersion { get; set; } = 1;

    public Dictionary<int, ItemModel> ItemModels { get; set; } = new();

    public Dictionary<int, FunctionModel> FunctionModels { get; set; } = new();

    public Dictionary<int, DiagnosticModel> DiagnosticModels { get; set; } = new();

    /// <summary>
    /// Unlike the other dictionaries this one may be null, and EnsureCollections does not create
    /// it. ComputeDerived treats null as no coverage.
    /// </summary>
    public Dictionary<int, SafetyMechanismModel>? SafetyMechanismModels { get; set; }

    public Dictionary<int, SafetyGoalModel>? SafetyGoalModels { get; set; }

    public SettingsModel Settings { get; set; } = new();
}

/// <summary>FMEA item row.</summary>
public sealed class ItemModel
{
    public int Id { get; set; }

    /// <summary>
    /// A key into FunctionModels. An id with no match is moved to a new "General" function when the
    /// project is prepared for save.
    /// </summary>
    public int FunctionId { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Type { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string FailureMode { get; set; } = string.Empty;

    public string LocalEffect { get; set; } = string.Empty;

    public string BlockEffect { get; set; } = string.Empty;

    public string SystemEffect { get; set; } = string.Empty;

    public double Severity { get; set; }

    public double Occurrence { get; set; }

    public double Detection { get; set; }

    public string CounterMeasures { get; set; } = string.Empty;

    public string Observations { get; set; } = string.Empty;

    /// <summary>ModeRatio – mode ratio α</summary>
    public double ModeRatio { get; set; }

    /// <summary>ItemFit – item FIT</summary>
    public double ItemFit { get; set; }

    public bool SafetyViolation { get; set; }

    public bool SafetyControlled { get; set; }

    /// <summary>ComponentDesignator – AST link key</summary>
    public string ComponentDesignator { get; set; } = string.Empty;

    /// <summary>
    /// Any id that is not a key of DiagnosticModels, including this default if it is not one, is
    /// replaced by the fallback diagnostic before saving.
    /// </summary>
    public int DiagnosticId { get; set; } = SfmeaRefs.NoRefId;

    /// <summary>
    /// ComputeDerived reads DiagnosticCoverage from the matching mechanism. A NoRefId value or an
    /// unknown id counts as zero coverage.
    /// </summary>
    public int SafetyMechanismId { get; set; } = SfmeaRefs.NoRefId;

    public int SafetyGoalId { get; set; } = SfmeaRefs.NoRefId;

    public string Assumptions { get; set; } = string.Empty;

    /// <summary>SinglePointFit – computed</summary>
    public double SinglePointFit { get; set; }

    public bool HasLatentSafetyViolation { get; set; }

    public int LatentSafetyMechanismId { get; set; } = SfmeaRefs.NoRefId;

    public double LatentSafetyMechanismCoverage { get; set; } = 1.0;

    public double LatentFit { get; set; }
}

/// <summary>Function row.</summary>
public sealed class FunctionModel
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Overwritten by every ComputeDerived call with the sum of its items' SinglePointFit times
    /// 1e-9, so values set by hand do not survive a save.
    /// </summary>
    public double Lambda { get; set; }

    public bool HasDiagnostic { get; set; }
}

/// <summary>Diagnostic row.</summary>
public sealed class DiagnosticModel
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Mechanism { get; set; } = string.Empty;

    public double DetectionTime { get; set; }

    public double NotificationTime { get; set; }
}

/// <summary>Safety mechanism row.</summary>
public sealed class SafetyMechanismModel
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Used as a fraction in ComputeDerived: a coverage of 0.9 leaves 10% of the FIT.
    /// </summary>
    public double DiagnosticCoverage { get; set; }

    public string Mechanism { get; set; } = string.Empty;
}

/// <summary>Safety goal row.</summary>
public sealed class SafetyGoalModel
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Goal { get; set; } = string.Empty;
}

/// <summary>Settings — column toggles + vendor FIT data/path.</summary>
public sealed class SettingsModel
{
    public bool Process { get; set; }

    public bool Product { get; set; }

    public bool Component { get; set; } = true;

    public bool Safety { get; set; } = true;

    public bool Diagnostic { get; set; } = true;

    public bool Function { get; set; } = true;

    /// <summary>
    /// Keyed by designator and written by SeedFit.
    /// </summary>
    public Dictionary<string, FitDataModel> FitData { get; set; } = new();

    public string FitDataPath { get; set; } = string.Empty;
}

/// <summary>FIT data entry.</summary>
public sealed class FitDataModel
{
    public double Fit { get; set; }

    public string Designator { get; set; } = string.Empty;
}

/// <summary>
/// One SFMEA workspace payload (.sfmea).
/// </summary>
public sealed class SfmeaProject
{
    /// <summary>
    /// The reference cannot be replaced, but its contents are changed in place by PrepareForSave
    /// and SeedFit.
    /// </summary>
    public ProjectFileModel Data { get; }

    public SfmeaProject(ProjectFileModel data)
    {
        Data = data;
    }

    public SfmeaProject() : this(new ProjectFileModel())
    {
    }

    public static SfmeaProject Load(string path)
        => new(SfmeaCodec.Load(path));

    public void Save(string path)
    {
        // Derived values are refreshed before writing, so the file never holds stale
        // SinglePointFit or Lambda values.
        PrepareForSave();
        SfmeaCodec.Save(Data, path);
    }

    public byte[] ToBytes()
    {
        PrepareForSave();
        return SfmeaCodec.Serialize(Data);
    }

    /// <summary>
    /// Normalize collections and compute derived values before persist/export.
    /// </summary>
    public void PrepareForSave()
    {
        // Collections must exist first, because ComputeDerived and the reference repair read them.
        EnsureCollections();
        ComputeDerived();
    }

    public int ItemCount() => Data.ItemModels?.Count ?? 0;

    public void EnsureCollections()
    {
        // Deserialized data can leave these properties null through their setters. Assigning with
        // ??= keeps existing contents.
        Data.ItemModels ??= new();
        Data.FunctionModels ??= new();
        Data.DiagnosticModels ??= new();
        Data.Settings ??= new();
        Data.Settings.FitData ??= new();
        EnsureFunctionsResolve();
        EnsureDiagnosticsResolve();
    }

    private void EnsureDiagnosticsResolve()
    {
        // With no items nothing is repaired, and no "Undiagnosed" entry is created.
        if (Data.ItemModels.Count == 0)
            return;
        if (Data.DiagnosticModels.Count == 0)
        {
            Data.DiagnosticModels[0] = new DiagnosticModel { Id = 0, Name = "Undiagnosed" };
        }

        // The fallback is the first key the dictionary enumerates. When the "Undiagnosed" entry
        // was just created, it is 0.
        int fallbackDiagnosticId = Data.DiagnosticModels.Keys.First();
        foreach (ItemModel it in Data.ItemModels.Values)
        {
            if (!Data.DiagnosticModels.ContainsKey(it.DiagnosticId))
                it.DiagnosticId = fallbackDiagnosticId;
        }
    }

    private void EnsureFunctionsResolve()
    {
        if (Data.ItemModels.Count == 0)
            return;
        bool needsFn = Data.ItemModels.Values.Any(i => !Data.FunctionModels.ContainsKey(i.FunctionId));
        if (!needsFn)
            return;
        // A new "General" function is added even if one with that name already exists. Its id is
        // one past the highest function id.
        int generalFunctionId = NextId(Data.FunctionModels.Keys);
        Data.FunctionModels[generalFunctionId] = new FunctionModel
        {
            Id = generalFunctionId,
            Name = "General",
            Description = "Function for FMEA rows without an explicit function.",
        };
        foreach (ItemModel it in Data.ItemModels.Values)
        {
            if (!Data.FunctionModels.ContainsKey(it.FunctionId))
                it.FunctionId = generalFunctionId;
        }
    }

    /// <summary>
    /// Returns the largest id plus one: {0, 3, 7} gives 8. An empty set or only negative ids give
    /// 0.
    /// </summary>
    public static int NextId(IEnumerable<int> ids)
    {
        int max = -1;
        foreach (int i in ids)
        {
            if (i > max)
                max = i;
        }

        return max + 1;
    }

    /// <summary>
    /// Seed item FIT from a designator map (AST / vendor FIT).
    /// Populates Settings.FitData with the seeded entries.
    /// </summary>
    public int SeedFit(IReadOnlyDictionary<string, double> fitByDesignator)
    {
        // Returns the number of items updated. Several items sharing one designator each count,
        // while FitData keeps a single entry for that designator.
        if (Data.ItemModels == null)
            return 0;

        int n = 0;
        Data.Settings ??= new SettingsModel();
        Data.Settings.FitData ??= new Dictionary<string, FitDataModel>();

        foreach (ItemModel it in Data.ItemModels.Values)
        {
            string designator = it.ComponentDesignator;
            if (!string.IsNullOrEmpty(designator) && fitByDesignator.TryGetValue(designator, out double newFit))
            {
                it.ItemFit = newFit;
                Data.Settings.FitData[designator] = new FitDataModel
                {
                    Designator = designator,
                    Fit = newFit,
                };
                n++;
            }
        }

        return n;
    }

    /// <summary>
    /// Compute SinglePointFit per item and function-level residual FIT.
    /// SPFM formula: Σ(item_fit × mode_ratio × (1 - diagnostic_coverage))
    /// </summary>
    public void ComputeDerived()
    {
        if (Data.ItemModels == null)
            return;

        // Compute SinglePointFit per item.
        foreach (ItemModel item in Data.ItemModels.Values)
        {
            double diagCoverage = 0.0;
            if (item.SafetyMechanismId != SfmeaRefs.NoRefId)
            {
                var smDict = Data.SafetyMechanismModels;
                if (smDict != null && smDict.TryGetValue(item.SafetyMechanismId, out var sm))
                {
                    diagCoverage = sm.DiagnosticCoverage;
                }
            }
            // For example, ItemFit 10, ModeRatio 0.4 and coverage 0.9 give 10 × 0.4 × 0.1 = 0.4.
            item.SinglePointFit = item.ItemFit * item.ModeRatio * (1.0 - diagCoverage);
        }

        // Compute Lambda per function (FIT → 1/h conversion: × 1e-9).
        var fnDict = Data.FunctionModels;
        if (fnDict != null)
        {
            foreach (var fn in fnDict.Values)
            {
                // Reset to zero first so repeated calls do not add up.
                fn.Lambda = 0.0;
            }

            foreach (var item in Data.ItemModels.Values)
            {
                if (fnDict.TryGetValue(item.FunctionId, out var fn))
                {
                    // Items whose FunctionId has no match add to no Lambda. For example, a
                    // SinglePointFit of 0.4 adds 4e-10 per hour.
                    fn.Lambda += item.SinglePointFit * 1e-9;
                }
            }
        }
    }
}
