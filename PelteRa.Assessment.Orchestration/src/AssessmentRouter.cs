namespace PelteRa.Assessment.Orchestration;

/// <summary>Machine summary of the user's request — what they ask for, determines which modules load.</summary>
public sealed record AssessmentIntake(
    bool Hara = false, bool Fsc = false, bool Tsc = false, bool Sotif = false, bool Fit = false,
    bool Fmea = false, bool Fta = false, bool Rams = false, bool Tara = false, bool Cyber = false,
    bool Integrated = false, string? Domain = null, string? Phase = null, bool AnyCyberChecklist = false);

public static class AssessmentRouter
{
    /// <summary>Later lifecycle phases; asking about one of them loads the assessment governance module.</summary>
    private static readonly HashSet<string> LatePhases = new(StringComparer.OrdinalIgnoreCase)
    {
        "integration", "validation", "operation",
    };

    /// <summary>Pre-requirements phases; asking about one of them loads the requirement flow module.</summary>
    private static readonly HashSet<string> RequirementPhases = new(StringComparer.OrdinalIgnoreCase)
    {
        "concept", "system", "hardware", "software",
    };

    public static IReadOnlyList<string> Route(AssessmentIntake s)
    {
        // An ordinal SortedSet drops duplicates and orders modules by their numeric prefix, so the
        // prompt's module order does not depend on which flags were set.
        var mods = new SortedSet<string>(StringComparer.Ordinal)
        {
            // Always-on framework: every assessment carries the suite model, a governed process and the
            // item definition and scope.
            "00_suite",
            "01_assessment_governance",
            "10_item_definition_scope",
        };

        // HARA and FSC share one module; adding it twice is harmless because the set ignores
        // duplicates.
        if (s.Hara) mods.Add("20_hara_fusa_concept");
        if (s.Fsc) mods.Add("20_hara_fusa_concept");
        if (s.Tsc) mods.Add("21_fusa_system_hw_sw");
        if (s.Sotif) mods.Add("22_sotif");
        if (s.Fit) mods.Add("30_reliability_fit");
        if (s.Fmea) mods.Add("31_fmea_fmeca");
        if (s.Fta) mods.Add("32_fta");
        if (s.Rams) mods.Add("40_rams_railway");
        if (s.Tara) mods.Add("50_tara_automotive");
        if (s.Cyber) mods.Add("51_cyber_risk_compliance");
        if (s.Integrated) mods.Add("60_integrated_assurance");

        // Any safety/security/integrated/HARA work implies the shared requirement machinery.
        if (s.Hara || s.Fsc || s.Tsc || s.Sotif || s.Tara || s.Cyber || s.Integrated)
            mods.Add("11_requirement_flow");

        // A phase-only request still needs the requirement machinery when the phase is a
        // pre-requirements one.
        if (s.Phase is not null && RequirementPhases.Contains(s.Phase))
            mods.Add("11_requirement_flow");

        // The railway domain pulls in RAMS and railway cybersecurity even when neither flag was
        // set.
        if (string.Equals(s.Domain, "railway", StringComparison.OrdinalIgnoreCase))
        {
            mods.Add("40_rams_railway");
            mods.Add("52_railway_cybersecurity");
        }

        // This has no effect as long as governance is always on, since the set already holds it.
        if (s.Phase is not null && LatePhases.Contains(s.Phase))
            mods.Add("01_assessment_governance");

        // The checklist only adds the cyber compliance module when no other cyber-related flag is
        // set.
        if (s.AnyCyberChecklist && !s.Tara && !s.Cyber && !s.Integrated)
            mods.Add("51_cyber_risk_compliance");

        // The list is a snapshot of the sorted set, so the order is ordinal by module name.
        return [.. mods];
    }
}
