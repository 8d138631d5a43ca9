using System;
using System.Collections.Generic;
using System.Linq;
using PropertyChanged;
using PelteRa.Assessment.Core.Governance;
using Utilities.DotNet.WPF.ViewModels;

namespace PelteRa.ViewModels.Dialogs.Governance;

/// <summary>One capability as an editable toggle, with its title and description.</summary>
[AddINotifyPropertyChangedInterface]
public sealed class CapabilityToggleVM
{
    public CapabilityToggleVM(CapabilityInfo info, bool isOn)
    {
        Id = info.Id;
        Title = info.Title;
        Description = info.Description;
        IsOn = isOn;
    }

    public string Id { get; }

    public string Title { get; }

    public string Description { get; }

    public bool IsOn { get; set; }
}

/// <summary>
/// One role row: a name, whether it is the administrator "everything" role, and the capabilities
/// it carries when it is not.
/// </summary>
[AddINotifyPropertyChangedInterface]
public sealed class RoleVM
{
    public RoleVM(string name, IReadOnlyList<string> capabilities)
    {
        Name = name;
        // "*" marks the administrator role. The per-capability toggles are still built from the
        // list, so clearing IsEverything shows whichever explicit ids were stored alongside it.
        IsEverything = capabilities.Contains("*");
        // Toggles come from Capabilities.All, so an id in the list that is not a known capability
        // gets no toggle and is dropped by ToCapabilities.
        Capabilities = PelteRa.Assessment.Core.Governance.Capabilities.All.Select(c => new CapabilityToggleVM(c, capabilities.Contains(c.Id))).ToList();
    }

    public string Name { get; set; }

    /// <summary>The administrator role: every capability, now and in future. Excludes the per-capability toggles.</summary>
    public bool IsEverything { get; set; }

    public IReadOnlyList<CapabilityToggleVM> Capabilities { get; }

    /// <summary>
    /// When IsEverything is set, only "*" is written and any toggles that are on are ignored.
    /// </summary>
    public IReadOnlyList<string> ToCapabilities() =>
        IsEverything
            ? new[] { "*" }
            : Capabilities.Where(c => c.IsOn).Select(c => c.Id).ToList();
}

/// <summary>One requirement row: the action it guards and its editable record signing threshold.</summary>
[AddINotifyPropertyChangedInterface]
public sealed class RequirementVM
{
    public RequirementVM(CapabilityInfo info, int minimumTier)
    {
        Id = info.Id;
        Title = info.Title;
        MinimumTier = minimumTier;
    }

    public RequirementVM(CapabilityInfo info, PolicyRequirement requirement)
        : this(info, requirement.MinimumTier)
    {
        // At least one signer is enforced on load and again in ToRequirement, so 0 or a negative
        // value becomes 1 both ways.
        MinimumSigners = Math.Max(1, requirement.MinimumSigners);
        AuthorExclusion = requirement.AuthorExclusion;
        RoleDiversity = requirement.RoleDiversity ?? string.Empty;
        PendingTimeoutHours = requirement.PendingTimeoutHours ?? 0;
    }

    public string Id { get; }

    public string Title { get; }

    public int MinimumTier { get; set; }

    public int MinimumSigners { get; set; } = 1;

    public bool AuthorExclusion { get; set; }

    public string RoleDiversity { get; set; } = string.Empty;

    /// <summary>Hours; 0 = no timeout.</summary>
    public int PendingTimeoutHours { get; set; }

    public PolicyRequirement ToRequirement()
    {
        int signers = Math.Max(1, MinimumSigners);
        // A blank or whitespace RoleDiversity is saved as null rather than as an empty string;
        // other text is trimmed.
        string? diversity = string.IsNullOrWhiteSpace(RoleDiversity) ? null : RoleDiversity.Trim();
        // 0 or negative hours is saved as null, meaning no timeout; e.g. 48 stays 48.
        int? timeout = PendingTimeoutHours > 0 ? PendingTimeoutHours : null;
        return new PolicyRequirement(MinimumTier, signers, AuthorExclusion, diversity, timeout);
    }
}
