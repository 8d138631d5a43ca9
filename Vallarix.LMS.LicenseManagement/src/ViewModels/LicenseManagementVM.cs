using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using Vallarix.LMS.LicenseManagement.Views;
using Utilities.DotNet.Collections;
using Utilities.DotNet.Collections.Observables;
using Utilities.DotNet.WPF.Commands;
using Utilities.DotNet.WPF.MVVM;

namespace Vallarix.LMS.LicenseManagement.ViewModels
{
    /// <summary>
    /// Drives the license management dialog. It keeps two observable lists of row view models:
    /// licenses assigned to this computer, and licenses the logged-in user could assign. Both are
    /// refreshed through the shared LicenseManager. Rows call back into AssignLicense and
    /// UnassignLicense, which run the server call and then reload both lists. The available list is
    /// loaded lazily: m_refreshAvailableLicenses marks it stale, and it is reloaded when
    /// IsAvailableLicensesSelected turns true. IsBusy and BusyMessage are set around each network
    /// step, and IsBusy gates the Login and Update commands.
    /// </summary>
    internal class LicenseManagementVM : MvvmDialogViewModel, INotifyPropertyChanged
    {
        private readonly LicenseManager m_licenseManager;

        private readonly ObservableList<AssignedLicenseInfoVM> m_assignedLicenses = new();
        public IObservableReadOnlyList<AssignedLicenseInfoVM> AssignedLicenses => m_assignedLicenses;

        private readonly ObservableList<AvailableLicenseInfoVM> m_availableLicenses = new();
        public IObservableReadOnlyList<AvailableLicenseInfoVM> AvailableLicenses => m_availableLicenses;

        /// <summary>
        /// True when the available list may be out of date. It starts true, so the first selection
        /// of that list triggers a fetch. Assigned-license changes and login set it; starting a
        /// fetch clears it.
        /// </summary>
        private bool m_refreshAvailableLicenses = true;

        private bool m_isAssignedLicensesSelected;
        private bool m_isAvailableLicensesSelected;
        private bool m_isBusy;
        private string m_busyMessage;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsAssignedLicensesSelected
        {
            get => m_isAssignedLicensesSelected;
            set
            {
                if (m_isAssignedLicensesSelected == value)
                    return;

                m_isAssignedLicensesSelected = value;
                OnPropertyChanged();
            }
        }

        public bool IsAvailableLicensesSelected
        {
            get => m_isAvailableLicensesSelected;
            set
            {
                if (m_isAvailableLicensesSelected != value)
                {
                    m_isAvailableLicensesSelected = value;
                    // The handler runs before the change notification, so a stale available list
                    // starts loading as soon as it is selected.
                    OnIsAvailableLicensesSelectedChanged();
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// This is read from the manager, so it raises no notification of its own; OnLogin and
        /// UpdateAssignedLicenses raise it by name after login state may have changed.
        /// </summary>
        public bool IsUserLoggedIn => m_licenseManager.IsUserLoggedIn;

        public bool IsBusy
        {
            get => m_isBusy;
            private set
            {
                if (m_isBusy == value)
                    return;

                m_isBusy = value;
                // Both command predicates read IsBusy, so they must be re-queried whenever it
                // flips.
                OnIsBusyChanged();
                OnPropertyChanged();
            }
        }

        public string BusyMessage
        {
            get => m_busyMessage;
            private set
            {
                if (string.Equals(m_busyMessage, value, StringComparison.Ordinal))
                    return;

                m_busyMessage = value;
                OnPropertyChanged();
            }
        }

        public IDelegateCommand LoginCommand { get; }

        public IDelegateCommand UpdateLicensesCommand { get; }

        internal LicenseManagementVM(LicenseManager licenseManager)
        {
            m_licenseManager = licenseManager;

            LoginCommand = new DelegateCommandAsync(OnLogin, CanLogin);
            UpdateLicensesCommand = new DelegateCommandAsync(OnUpdateLicenses, CanUpdateLicenses);

            // Fills the assigned list from the locally stored valid features, without a server
            // call, so the dialog has content before OnLoaded refreshes it.
            UpdateLicensesFromStore();
        }

        public override void OnLoaded()
        {
            // Queued on the dialog's dispatcher so the refresh starts after loading completes.
            // Trace with no assigned licenses and two available ones: UpdateAvailableLicenses
            // clears the stale flag before the selection turns true, so
            // OnIsAvailableLicensesSelectedChanged does not fetch a second time.
            MvvmDialog.Dispatcher.BeginInvoke(new Func<Task>(async () =>
            {
                await UpdateAssignedLicenses();

                if (!HasAssignedLicenses())
                {
                    await UpdateAvailableLicenses();

                    if (m_availableLicenses.Count > 0)
                        IsAvailableLicensesSelected = true;
                }
            }));
        }

        internal async Task UnassignLicense(AssignedLicenseInfoVM licenseInfo)
        {
            IsBusy = true;
            BusyMessage = "Unassigning License...";

            try
            {
                // If this server call throws, neither list is reloaded and only the error message
                // is shown.
                await m_licenseManager.UnassignLicense(licenseInfo.LicenseTag);

                await UpdateAssignedLicenses();
                await UpdateAvailableLicenses();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error Unassigning License", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
                BusyMessage = null;
            }
        }

        internal async Task AssignLicense(AvailableLicenseInfoVM licenseInfo)
        {
            IsBusy = true;
            BusyMessage = "Assigning License...";

            try
            {
                await m_licenseManager.AssignLicense(licenseInfo.LicenseTag);

                await UpdateAssignedLicenses();
                await UpdateAvailableLicenses();

                // Once nothing is left to assign, the selection moves to the assigned list.
                if (m_availableLicenses.Count <= 0)
                    IsAssignedLicensesSelected = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error Assigning License", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
                BusyMessage = null;
            }
        }

        private bool HasAssignedLicenses()
            => m_assignedLicenses.Count > 0;

        private void UpdateLicensesFromStore()
        {
            m_assignedLicenses.Clear();
            // The list is rebuilt in full, and each row gets this view model as owner so its
            // command can call back.
            m_assignedLicenses.AddRange(m_licenseManager.LicenseStore.ValidFeatures.Select(li => new AssignedLicenseInfoVM(this, li)));
        }

        private async Task OnLogin()
        {
            // Only IsBusy is set here, so no busy message appears while the login dialog is open.
            // The nested update calls set and clear IsBusy themselves, so it is already false
            // before this finally block runs.
            IsBusy = true;
            
            try
            {
                // ShowDialog returns true when ServerConnectionVM closes the dialog after a
                // successful login; login state may have changed on any path, hence the
                // notification.
                var result = new ServerConnectionDialog(Application.Current.MainWindow, m_licenseManager).ShowDialog();
                OnPropertyChanged(nameof(IsUserLoggedIn));

                if (result == true)
                {
                    // Available licenses fetched for the earlier session are dropped and marked
                    // stale before refreshing.
                    m_availableLicenses.Clear();
                    m_refreshAvailableLicenses = true;

                    await OnUpdateLicenses();
                }
                else if (!IsUserLoggedIn)
                {
                    // A login that ended without success and left the user logged out returns the
                    // selection to the assigned list and discards the previous available licenses.
                    IsAssignedLicensesSelected = true;
                    m_availableLicenses.Clear();
                    m_refreshAvailableLicenses = true;
                }
            }
            finally
            {
                IsBusy = false;
            }
        }

        private bool CanLogin() => !IsBusy;

        private async Task OnUpdateLicenses()
        {
            await UpdateAssignedLicenses();

            // Available licenses are fetched here only if that list is selected; otherwise the
            // stale flag defers the fetch until it is.
            if (IsAvailableLicensesSelected)
                await UpdateAvailableLicenses();
        }

        private async Task UpdateAssignedLicenses()
        {
            IsBusy = true;
            BusyMessage = "Updating Assigned Licenses...";

            try
            {
                // The manager reports whether anything changed; only then is the list rebuilt and
                // the available list marked stale.
                var licensesUpdated = await m_licenseManager.UpdateAssignedLicenses();
                
                if (licensesUpdated)
                {
                    UpdateLicensesFromStore();
                    m_refreshAvailableLicenses = true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error Updating Licenses", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
                BusyMessage = null;

                // This runs even after an error: a logged-out user cannot use the available list,
                // so the selection returns to the assigned list.
                if (!IsUserLoggedIn)
                {
                    IsAssignedLicensesSelected = true;
                    OnPropertyChanged(nameof(IsUserLoggedIn));
                }
            }
        }

        private async Task UpdateAvailableLicenses()
        {
            IsBusy = true;
            BusyMessage = "Updating Available Licenses...";
            // Cleared before the await, so a selection change during the fetch does not start a
            // second one.
            m_refreshAvailableLicenses = false;
            
            try
            {
                var availableLicenses = await m_licenseManager.GetAvailableLicenses();

                m_availableLicenses.Clear();

                // A null result leaves the list empty instead of failing.
                if (availableLicenses != null)
                    m_availableLicenses.AddRange(availableLicenses.Select(li => new AvailableLicenseInfoVM(this, li)));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error Updating Licenses", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
                BusyMessage = null;
            }
        }

        private bool CanUpdateLicenses() => !IsBusy && IsUserLoggedIn;

        private void OnIsBusyChanged()
        {
            LoginCommand.RaiseCanExecuteChanged();
            UpdateLicensesCommand.RaiseCanExecuteChanged();
        }
        
        private void OnIsAvailableLicensesSelectedChanged()
        {
            // Fetches only when the list becomes selected while stale; it is dispatched because a
            // property setter cannot await.
            if (m_refreshAvailableLicenses && IsAvailableLicensesSelected)
            {
                m_refreshAvailableLicenses = false;
                MvvmDialog.Dispatcher.BeginInvoke(new Func<Task>(UpdateAvailableLicenses));
            }
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => OnPropertyChanged(new PropertyChangedEventArgs(propertyName));

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
            => PropertyChanged?.Invoke(this, eventArgs);
    }
}
