/*
 * Wraps one assigned license as a list row for the management dialog, with fixed-format display
 * values and an Unassign command. After the user confirms, the command calls back into the owning
 * LicenseManagementVM.
 */
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using Utilities.DotNet.Observables;
using Utilities.DotNet.WPF.Commands;
using Vallarix.LMS.LicenseManagement.Models;

namespace Vallarix.LMS.LicenseManagement.ViewModels;

internal class AssignedLicenseInfoVM : ObservableObject
{
    private readonly LicenseManagementVM m_owner;
    private readonly IAssignedLicenseInfo m_licenseInfo;

    public string FeatureTag => m_licenseInfo.FeatureTag;
    public string FeatureName => m_licenseInfo.FeatureName;
    public string LicenseTag => m_licenseInfo.LicenseTag;
    /// <summary>
    /// Invariant culture with an explicit pattern shows the same day/month/year text on every
    /// machine.
    /// </summary>
    public string ExpirationDate => m_licenseInfo.ExpirationDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

    public IDelegateCommand UnassignLicenseCommand { get; }

    public AssignedLicenseInfoVM(LicenseManagementVM owner, IAssignedLicenseInfo licenseInfo)
    {
        m_owner = owner;
        m_licenseInfo = licenseInfo;

        UnassignLicenseCommand = new DelegateCommandAsync(OnUnassignLicense, CanUnassignLicense);
    }

    private async Task OnUnassignLicense()
    {
        var result = MessageBox.Show
        (
            $"Unassigning this license will deactivate the '{FeatureName}' feature in this computer.\n\n" +
            $"This license will become available for being assigned to other computers if remaining activations are left.\n\n" +
            $"Do you want to continue?",
            "Unassign license from computer", MessageBoxButton.OKCancel, MessageBoxImage.Question
        );

        // Cancel or closing the box leaves the license assigned.
        if (result == MessageBoxResult.OK)
            await m_owner.UnassignLicense(this);
    }

    /// <summary>
    /// Unassigning needs the server, so the command is enabled only while the owner reports a
    /// logged-in user.
    /// </summary>
    private bool CanUnassignLicense() => m_owner.IsUserLoggedIn;
}
