using System;

namespace PelteRa.Services.FeatureManagement;

/// <summary>
/// Each property reports a flag's current state. Code that caches a value should also handle
/// FeatureUpdated, whose string argument identifies the change. Call ReloadExperimentalFeatures
/// after changing experimental flags so they are read again.
/// </summary>
public interface IFeatureManager
{
    /// <summary>
    /// Gets a value indicating whether the GovernanceEnabled feature flag is active.
    /// </summary>
    bool IsGovernanceEnabled { get; }

    /// <summary>
    /// Gets a value indicating whether the StructuredDocumentEditingEnabled feature flag is active.
    /// </summary>
    bool IsStructuredDocumentEditingEnabled { get; }

    /// <summary>
    /// Gets a value indicating whether the AIAssistantEnabled feature flag is active.
    /// </summary>
    bool IsAIAssistantEnabled { get; }

    /// <summary>
    /// Gets a value indicating whether the AutoIdConfigurationEnabled feature flag is active.
    /// </summary>
    bool IsAutoIdConfigurationEnabled { get; }

    /// <summary>
    /// Gets a value indicating whether the AttributeRemovalEnabled feature flag is active.
    /// </summary>
    bool IsAttributeRemovalEnabled { get; }

    /// <summary>
    /// Gets a value indicating whether the HierarchicalLevelsEnabled feature flag is active.
    /// </summary>
    bool IsHierarchicalLevelsEnabled { get; }

    /// <summary>
    /// Gets a value indicating whether the ReqIfInteropEnabled feature flag is active.
    /// </summary>
    bool IsReqIfInteropEnabled { get; }

    /// <summary>
    /// Gets a value indicating whether the JiraIntegrationEnabled feature flag is active.
    /// </summary>
    bool IsJiraIntegrationEnabled { get; }

    /// <summary>
    /// Event triggered when a specific feature is updated.
    /// </summary>
    event Action<string> FeatureUpdated;

    /// <summary>
    /// Displays the license management interface.
    /// </summary>
    void ShowLicenseManagement();

    /// <summary>
    /// Reloads experimental features after changes.
    /// </summary>
    void ReloadExperimentalFeatures();
}
