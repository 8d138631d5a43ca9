using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using PropertyChanged;
using PelteRa.Assessment.Core.Governance;
using PelteRa.Assessment.Core.Versioning;
using PelteRa.Services.Governance;
using Utilities.DotNet.WPF.Commands;
using Utilities.DotNet.WPF.ViewModels;

namespace PelteRa.ViewModels.Dialogs.Governance;

/// <summary>
/// One effective capability row: who holds it at the inspected path, through which grants, and at
/// what minimum signing tier.
/// </summary>
public sealed record EffectiveRowVM(
    string Id,
    string Title,
    string Kind,
    string Holders,
    string RequiredTier,
    string Lapsing = "");

/// <summary>
/// Which capabilities a folder would give each person if the policy were already saved: grants
/// accumulate, project-wide grants are visible from everywhere, folder-scoped ones only under
/// their scope. Reads the file as it is on disk right now — unsaved editor state is not part of
/// it, which is stated rather than implied.
/// </summary>
[AddINotifyPropertyChangedInterface]
public sealed class EffectivePolicyVM
{
    private readonly string m_repoRoot;
    private readonly ProjectPolicyService m_service;

    /// <summary>
    /// The service parameter is optional; when null a new ProjectPolicyService is created. The
    /// constructor refreshes once, so Rows and Heading are filled before the dialog binds.
    /// </summary>
    public EffectivePolicyVM(string repoRoot, string projectRelativePath, ProjectPolicyService? service = null)
    {
        m_repoRoot = repoRoot;
        m_service = service ?? new ProjectPolicyService();
        InspectedPath = projectRelativePath ?? string.Empty;
        InspectCommand = new DelegateCommand(Refresh);
        Refresh();
    }

    /// <summary>The project-relative path or folder scope to inspect ('' is the whole project).</summary>
    public string InspectedPath { get; set; }

    public ObservableCollection<EffectiveRowVM> Rows { get; } = new();

    /// <summary>What the inspected scope is and what the policy file looks like.</summary>
    public string Heading { get; private set; } = string.Empty;

    /// <summary>Why the holder lists are what they are.</summary>
    public string Explanation { get; private set; } = string.Empty;

    /// <summary>Countdowns for grants that expire or lapse within the soon window at the inspected scope; empty if none do.</summary>
    public string LapsingSummary { get; private set; } = string.Empty;

    public System.Windows.Input.ICommand InspectCommand { get; }

    public void Refresh()
    {
        // A null scope means the whole project, so an empty InspectedPath and a normalized root
        // both read as "the whole project".
        string? scope = ProjectPolicy.NormalizeScope(InspectedPath);
        string place = scope is null ? "the whole project" : $"'{scope}'";
        LoadedPolicy loaded = m_service.Load(m_repoRoot);
        // Rows and LapsingSummary are cleared before any early return, so rows from an earlier
        // inspection never outlive a missing or unreadable file.
        Rows.Clear();
        LapsingSummary = string.Empty;

        // With no file, every capability is listed as held by everyone with no tier ("—"),
        // matching the ungoverned behaviour the heading describes.
        if (!loaded.FileExists)
        {
            Heading = $"No policy: everyone may do everything at {place}, as before governance.";
            Explanation = "Saving a policy in Assessment ▸ Governance policy starts enforcement; until then no folder scope exists to inspect.";
            foreach (CapabilityInfo c in Capabilities.All)
            {
                Rows.Add(new EffectiveRowVM(c.Id, c.Title, c.ProjectWide ? "project-wide" : "documents", "everyone", "—"));
            }

            return;
        }

        // An unreadable file leaves Rows empty and clears Explanation: nothing about holders can
        // be shown, and the heading says governed actions are refused.
        if (!loaded.Readable)
        {
            Heading = "The policy file cannot be read: governed actions are refused until it is restored.";
            Explanation = string.Empty;
            return;
        }

        // A failed signature check still shows the rows, but the heading carries the reason so the
        // listing is not taken as verified.
        Heading = $"Effective policy at {place}" + (loaded.SignatureOk ? string.Empty : $" (policy signature NOT verified — {loaded.SignatureReason})");
        Explanation = "Every capability, who holds it here and through which grant. A folder-scoped grant covers its folder and everything under it, minus its own carve-outs; project-wide capabilities come only from grants without a folder scope. Rights add up: nothing here takes a right away. A grant with an end date shows how long it has left; a right that ends within 14 days is listed as lapsing soon.";

        // One "now" is used for both the lapsing test and the countdowns, so a row and the summary
        // cannot disagree across a clock tick.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        List<string> lapsing = new();
        foreach (EffectiveCapability cap in EffectivePolicy.At(loaded.Policy, scope, now))
        {
            string holders = cap.Holders.Count == 0
                ? "nobody"
                : string.Join("; ", cap.Holders.Select(h => $"{h.DisplayName} ({string.Join("; ", h.Through)}{(h.MinimumTierOverride is { } o ? $", min. tier {o}" : string.Empty)})"));
            // Tier 0 or less shows "any". Other values are clamped to 0..5 before the cast to
            // ESigningTier, so an out-of-range stored tier maps to the nearest label, e.g. 9 shows
            // as tier 5.
            string tier = cap.RequiredTier > 0 ? SigningTiers.Label((ESigningTier)Math.Clamp(cap.RequiredTier, 0, 5)) : "any";
            // The same holders feed both the row's Lapsing column and the summary; LapsesUtc is
            // non-null for them, which the later null-forgiving reads rely on.
            IReadOnlyList<EffectiveHolder> soon = cap.Holders.Where(h => EffectivePolicy.IsLapsingSoon(h.LapsesUtc, now)).ToList();
            string lapses = string.Join("; ", soon.Select(h => $"{h.DisplayName}: {EffectivePolicy.Countdown(h.LapsesUtc!.Value, now)}"));
            foreach (EffectiveHolder h in soon)
            {
                lapsing.Add($"{h.DisplayName}'s {cap.Capability.Title} ({EffectivePolicy.Countdown(h.LapsesUtc!.Value, now)}, {h.LapsesUtc!.Value.ToUniversalTime():yyyy-MM-dd HH:mm} UTC)");
            }

            Rows.Add(new EffectiveRowVM(
                cap.Capability.Id,
                cap.Capability.Title,
                cap.Capability.ProjectWide ? "project-wide" : "documents",
                holders,
                tier,
                lapses));
        }

        // The summary stays empty when nothing lapses, so the view can hide it by testing for an
        // empty string.
        LapsingSummary = lapsing.Count == 0
            ? string.Empty
            : $"Lapsing within 14 days here: {string.Join("; ", lapsing)}. A lapse is one contributor fewer, logged as grant.expired when it happens; extend the grant in the policy editor if it should go on.";
    }
}
