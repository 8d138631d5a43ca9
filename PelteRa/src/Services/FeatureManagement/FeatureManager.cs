using System.Windows;
using Utilities.DotNet.Services;
using Vallarix.LMS.LicenseManagement;

namespace PelteRa.Services.FeatureManagement;

/// <summary>
/// Desktop implementation of <see cref="IFeatureManager"/>. The licensed features are answered by the
/// Vallarix licence manager, the experimental switches by <see cref="ExperimentalFeatureSettings"/>; a
/// feature that is both needs the licence and the switch. Without a licence manager (it cannot be
/// created, e.g. when its trust anchors or the computer's identity are unavailable) every licensed
/// feature stays off.
/// </summary>
internal sealed class FeatureManager : AutoRegisteredGlobalService<IFeatureManager>, IFeatureManager
{
    private const string STRUCTURED_DOCUMENT_EDITOR_TAG = "PelteRa.StructuredDocumentEditor";
    private const string AI_ASSISTANT_TAG = "PelteRa.AIAssistant";
    private const string REQIF_INTEROP_TAG = "PelteRa.ReqIfInterop";
    private const string JIRA_INTEGRATION_TAG = "PelteRa.JiraIntegration";

    /// <summary>
    /// The licensed features: tag and name, as the licence server knows them.
    /// </summary>
    private static readonly (string Tag, string Name)[] LicensedFeatures =
    {
        (STRUCTURED_DOCUMENT_EDITOR_TAG, "Structured Document Editor"),
        (AI_ASSISTANT_TAG, "AI Assistant"),
        (REQIF_INTEROP_TAG, "ReqIF Interop"),
        (JIRA_INTEGRATION_TAG, "Jira Integration"),
    };

    /// <summary>
    /// The tags of the licensed features, sent with every licence request.
    /// </summary>
    public static IReadOnlyList<string> FeatureTags { get; } = LicensedFeatures.Select(feature => feature.Tag).ToArray();

    private readonly LicenseManager? m_licenseManager;
    private ExperimentalFeatureSettings m_experimentalFeatures = ExperimentalFeatureSettings.Load();

    public FeatureManager()
    {
        try
        {
            m_licenseManager = new LicenseManager(App.CompanyName, App.Name, App.Version, LicensedFeatures);
            m_licenseManager.FeatureLicenseUpdated += OnFeatureLicenseUpdated;
        }
        catch (Exception)
        {
            // Left null: CheckFeature is never asked and every licensed feature reads as off.
            m_licenseManager = null;
        }
    }

    #region IFeatureManager

    public bool IsGovernanceEnabled => m_experimentalFeatures.Governance;

    public bool IsStructuredDocumentEditingEnabled => IsLicensed(STRUCTURED_DOCUMENT_EDITOR_TAG);

    public bool IsAIAssistantEnabled => IsLicensed(AI_ASSISTANT_TAG);

    public bool IsAutoIdConfigurationEnabled => m_experimentalFeatures.AutoIdGeneration;

    public bool IsAttributeRemovalEnabled => m_experimentalFeatures.AttributeRemoval;

    public bool IsHierarchicalLevelsEnabled => m_experimentalFeatures.HierarchicalLevels;

    public bool IsReqIfInteropEnabled => m_experimentalFeatures.ReqIfInterop && IsLicensed(REQIF_INTEROP_TAG);

    public bool IsJiraIntegrationEnabled => m_experimentalFeatures.JiraIntegration && IsLicensed(JIRA_INTEGRATION_TAG);

    public event Action<string> FeatureUpdated;

    public void ShowLicenseManagement()
    {
        if (m_licenseManager == null)
        {
            MessageBox.Show("Licence management is not available on this computer, so the licensed features stay off.",
                App.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        m_licenseManager.ShowLicenseManagement();
    }

    public void ReloadExperimentalFeatures()
    {
        ExperimentalFeatureSettings previous = m_experimentalFeatures;
        m_experimentalFeatures = ExperimentalFeatureSettings.Load();

        // Only the features whose switch changed are reported.
        (bool Before, bool After, string Feature)[] switches =
        {
            (previous.Governance, m_experimentalFeatures.Governance, nameof(IsGovernanceEnabled)),
            (previous.AutoIdGeneration, m_experimentalFeatures.AutoIdGeneration, nameof(IsAutoIdConfigurationEnabled)),
            (previous.AttributeRemoval, m_experimentalFeatures.AttributeRemoval, nameof(IsAttributeRemovalEnabled)),
            (previous.HierarchicalLevels, m_experimentalFeatures.HierarchicalLevels, nameof(IsHierarchicalLevelsEnabled)),
            (previous.ReqIfInterop, m_experimentalFeatures.ReqIfInterop, nameof(IsReqIfInteropEnabled)),
            (previous.JiraIntegration, m_experimentalFeatures.JiraIntegration, nameof(IsJiraIntegrationEnabled)),
        };
        foreach (var (before, after, feature) in switches)
        {
            if (before != after)
                RaiseFeatureUpdated(feature);
        }
    }

    #endregion

    private bool IsLicensed(string featureTag) => m_licenseManager?.CheckFeature(featureTag) == true;

    private void OnFeatureLicenseUpdated(string featureTag, bool isActive)
    {
        string? feature = featureTag switch
        {
            STRUCTURED_DOCUMENT_EDITOR_TAG => nameof(IsStructuredDocumentEditingEnabled),
            AI_ASSISTANT_TAG => nameof(IsAIAssistantEnabled),
            REQIF_INTEROP_TAG => nameof(IsReqIfInteropEnabled),
            JIRA_INTEGRATION_TAG => nameof(IsJiraIntegrationEnabled),
            _ => null,
        };

        if (feature != null)
            RaiseFeatureUpdated(feature);
    }

    /// <summary>
    /// The licence manager reports from its background refresh, and the listeners update what the
    /// window shows, so the event is raised on the UI thread.
    /// </summary>
    private void RaiseFeatureUpdated(string feature)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
            dispatcher.InvokeAsync(() => FeatureUpdated?.Invoke(feature));
        else
            FeatureUpdated?.Invoke(feature);
    }
}
