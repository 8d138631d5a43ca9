/*
 * Wraps one license the user could assign as a list row, with display values and an Assign
 * command. Before assigning it builds a confirmation prompt from the license's activation count
 * and preference flag. Only when the user confirms, or when there is nothing to warn about, does
 * it call AssignLicense on the owning LicenseManagementVM.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using Utilities.DotNet.Observables;
using Utilities.DotNet.WPF.Commands;
using Vallarix.LMS.LicenseManagement.Models;

namespace Vallarix.LMS.LicenseManagement.ViewModels
{
    internal class AvailableLicenseInfoVM : ObservableObject
    {
        private readonly LicenseManagementVM m_owner;
        private readonly IAvailableLicenseInfo m_licenseInfo;

        public string FeatureTag => m_licenseInfo.FeatureTag;
        public string FeatureName => m_licenseInfo.FeatureName;
        public string LicenseTag => m_licenseInfo.LicenseTag;
        /// <summary>
        /// A license with no expiration date shows "Not Activated" in place of a date.
        /// </summary>
        public string ExpirationDate => m_licenseInfo.ExpirationDate?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? "Not Activated";
        public int RemainingActivations => m_licenseInfo.RemainingActivations;
        /// <summary>
        /// True when assigning does not use up an activation, so no activation warnings are added.
        /// </summary>
        public bool Reactivation => !m_licenseInfo.ConsumesActivation;
        public bool IsNotPreferred => m_licenseInfo.IsNotPreferred;

        public IDelegateCommand AssignLicenseCommand { get; }

        public AvailableLicenseInfoVM(LicenseManagementVM owner, IAvailableLicenseInfo licenseInfo)
        {
            m_owner = owner;
            m_licenseInfo = licenseInfo;

            // No CanExecute predicate is given, so this command is not gated on busy or login
            // state here.
            AssignLicenseCommand = new DelegateCommandAsync(OnAssignLicense);
        }

        private async Task OnAssignLicense()
        {
            List<string> warningMessages = new();
            var messageBoxIcon = MessageBoxImage.Question;
            
            if (!Reactivation)
            {
                // With 1 or 0 activations left, the prompt warns that this is the last one.
                // Example: with 3 left it only notes that one will be consumed and keeps the
                // Question icon.
                if (RemainingActivations <= 1)
                {
                    messageBoxIcon = MessageBoxImage.Warning;
                    warningMessages.Add("The last activation for this license will be consumed.");
                    warningMessages.Add("WARNING: This license won't be able to be reassigned to other computers.");
                }
                else
                {
                    warningMessages.Add("One activation for this license will be consumed.");
                    warningMessages.Add("NOTICE: Licenses won't be able to be reassigned to other computers once all remaining activations are consumed.");
                }
            }

            // This check runs after the activation checks, so a non-preferred license always shows
            // the Warning icon, even on a reactivation.
            if (IsNotPreferred)
            {
                messageBoxIcon = MessageBoxImage.Warning;
                warningMessages.Add("WARNING: Other licenses for the same feature are better suited for being assigned to this computer!");
            }

            // A reactivation of a preferred license has no warnings and is assigned without any
            // prompt.
            if (warningMessages.Count > 0)
            {
                var message = string.Join("\n\n", warningMessages);
                
                var result = MessageBox.Show
                (
                    $"Assigning this license will activate the '{FeatureName}' feature in this computer.\n\n" +
                    $"{message}\n\n" +
                    $"Do you want to continue?",
                    "Assign license to computer", MessageBoxButton.OKCancel, messageBoxIcon
                );

                if (result != MessageBoxResult.OK)
                    return;   
            }

            await m_owner.AssignLicense(this);
        }
    }
}
