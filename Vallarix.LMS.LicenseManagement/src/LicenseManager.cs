/*
 * Keeps an application's feature licenses in step with a license server and answers feature checks
 * from a local license store. The constructor builds the store, user configuration and saved auth
 * tokens, then starts a background loop that runs a license update and waits one refresh interval,
 * for as long as the refresh token stays valid. Every server call builds a request carrying
 * vendor, app, app version, library version and node id, sends it with the access token, and
 * passes the result through ProcessEndpointResult, which turns connection and authorization
 * failures into exceptions. Update responses add or delete feature licenses in the store and raise
 * FeatureLicenseUpdated for each change. Errors from the background loop are kept in a field and
 * rethrown by the next UpdateAssignedLicenses call, and the management dialog stops the loop while
 * it is open.
 */
using Vallarix.LMS.LicenseManagement.Models;
using Vallarix.LMS.LicenseManagement.Views;
using Vallarix.LMS.NodeInfo;
using Vallarix.LMS.WebService.Client;
using Vallarix.LMS.WebService.Models;
using Vallarix.LMS.WebService.Models.Account;
using Vallarix.LMS.WebService.Models.Computer;
using Vallarix.LMS.WebService.Models.Licenses;
using Vallarix.LMS.WebService.Models.Licenses.Assign;
using Vallarix.LMS.WebService.Models.Licenses.Available;
using Vallarix.LMS.WebService.Models.Licenses.Update;
using Vallarix.LMS.WebService.Models.Licenses.Unassign;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Utilities.DotNet.Exceptions;


namespace Vallarix.LMS.LicenseManagement
{
    public class LicenseManager
    {
        /// <summary>
        /// StartRefreshTask only starts the loop when this is above zero, so 0 or a negative value
        /// turns background refresh off.
        /// </summary>
        public const int DEFAULT_REFRESH_INTERVAL = 60;     // In minutes

        /// <summary>
        /// Sent as ClientVer in every request built below, taken from the assembly that contains
        /// this class.
        /// </summary>
        private static readonly string LIBRARY_VERSION = typeof(LicenseManager).Assembly.GetName().Version.ToString();

        /// <summary>
        /// Its NodeId identifies this machine in every request, and its hardware ids are sent when
        /// the server asks for registration.
        /// </summary>
        private readonly ComputerInfo m_computerInfo = new LocalComputerInfo();

        private readonly AuthTokens m_authTokens;
        private readonly int m_refreshInterval;

        /// <summary>
        /// The running refresh loop, or null when no loop has been started or a stop has completed.
        /// </summary>
        private Task m_refreshTask;
        private CancellationTokenSource m_refreshTaskCancelTokenSource;
        /// <summary>
        /// Message of the last exception caught in the background loop, held until
        /// CheckRefreshTaskErrorMessage rethrows and clears it.
        /// </summary>
        private string m_refreshTaskErrorMessage;
        /// <summary>
        /// Set by StopRefreshTask and awaited by DoStartRefreshTask, so a new loop starts only
        /// after the old one has ended and its fields are cleared.
        /// </summary>
        private Task m_waitRefreshTaskStopTask;
        /// <summary>
        /// Non-null only while the loop is running an update, which lets UpdateAssignedLicenses
        /// wait for that update instead of sending a second request.
        /// </summary>
        private Task m_updateTask;




        /// <summary>
        /// Raised with the feature tag and true after a license is added, or false after one is
        /// deleted. When the loop runs the update, handlers are called on a thread-pool thread.
        /// </summary>
        public event FeatureLicenseUpdatedEventHandler FeatureLicenseUpdated;




        /// <summary>
        /// ApplicationInfo is built first because the store, configuration and tokens all take it.
        /// The loop starts last and undelayed, so a saved valid refresh token leads to an update
        /// right after construction.
        /// </summary>
        public LicenseManager(string vendorName, string appId, string appVersion, IEnumerable<(string, string)> features, int refreshInterval = DEFAULT_REFRESH_INTERVAL)
        {
            m_refreshInterval = refreshInterval;

            ApplicationInfo = new ApplicationInfo(vendorName, appId, appVersion);

            LicenseStore = new(m_computerInfo, ApplicationInfo, features);
            UserConfig = new(ApplicationInfo);
            m_authTokens = new(ApplicationInfo);

            StartRefreshTask(false);
        }




        /// <summary>
        /// Reads only the local store and makes no server call.
        /// </summary>
        public bool CheckFeature(string featureTag)
        {
            return LicenseStore.HasValidFeature(featureTag);
        }




        /// <summary>
        /// The loop is stopped while the modal dialog is open and restarted with a delay
        /// afterwards, so the next background update comes one interval after the dialog closes.
        /// StopRefreshTask only requests cancellation; the restart waits for the old loop to
        /// finish.
        /// </summary>
        public void ShowLicenseManagement()
        {
            LicenseManagementDialog dialog = new(this);

            StopRefreshTask();
            dialog.ShowDialog();
            StartRefreshTask(true);
        }




        internal LicenseStore LicenseStore { get; }
        internal ApplicationInfo ApplicationInfo { get; }
        internal UserConfiguration UserConfig { get; }

        /// <summary>
        /// Counts as logged in while the refresh token is valid, even if the access token has
        /// expired, because RefreshAuthTokens can renew it.
        /// </summary>
        internal bool IsUserLoggedIn => m_authTokens.IsRefreshTokenValid;




        /// <summary>
        /// If a background update is running, waits for it and returns true. Otherwise any stored
        /// background error is rethrown before a new update is attempted, so an earlier failure is
        /// reported instead of running this update.
        /// </summary>
        internal async Task<bool> UpdateAssignedLicenses()
        {
            if (m_updateTask != null)
            {
                // The background update catches its own exceptions, so this await does not throw;
                // a failure surfaces through the check on the next line.
                await m_updateTask;
                CheckRefreshTaskErrorMessage();
                return true;
            }
            else
            {
                CheckRefreshTaskErrorMessage();
                return await DoUpdateAssignedLicenses();
            }
        }




        /// <summary>
        /// Stores tokens from a login or refresh response, or clears them all when the response is
        /// null.
        /// </summary>
        internal void SetAuthTokens(LoginResponse loginResponse, bool save)
        {
            if (loginResponse != null)
            {
                m_authTokens.AccessToken = loginResponse.AccessToken;
                // With ExpiresIn 3600 the expiration is set 2880 seconds ahead, so the token is
                // renewed before the server's own limit.
                m_authTokens.AccessTokenExpiration = DateTime.UtcNow.AddSeconds(loginResponse.ExpiresIn * 0.8); // Only use up to 80% of the token period
                m_authTokens.RefreshToken = loginResponse.RefreshToken;
            }
            else
            {
                m_authTokens.AccessToken = null;
                // The earliest DateTime, so the cleared access token's expiration has already
                // passed.
                m_authTokens.AccessTokenExpiration = DateTime.MinValue;
                m_authTokens.RefreshToken = null;
            }

            // ProcessEndpointResult passes false, so an authorization failure clears tokens in
            // memory only and leaves the saved copy unchanged.
            if (save)
            {
                m_authTokens.Save();
            }
        }




        /// <summary>
        /// Returns null when the access token is not valid, when no features are supported, or when
        /// the server sends no license list. Unlike DoUpdateAssignedLicenses, it does not renew
        /// tokens first.
        /// </summary>
        internal async Task<IEnumerable<IAvailableLicenseInfo>> GetAvailableLicenses()
        {
            if (m_authTokens.IsAccessTokenValid)
            {
                ClmsClient clmsClient = new(UserConfig.ServerUrl);
                AvailableLicensesRequest request = new()
                {
                    Vendor = ApplicationInfo.VendorName,
                    AppId = ApplicationInfo.AppId,
                    AppVer = ApplicationInfo.AppVersion,
                    ClientVer = LIBRARY_VERSION,
                    Features = LicenseStore.SupportedFeatures.Keys,
                    NodeId = m_computerInfo.NodeId.EncodedValue
                };

                // Checked before any network call, so an empty feature set never reaches the
                // server.
                if (!request.Features.Any())
                {
                    return null;
                }

                EndpointResult<AvailableLicensesResponse> endpointResult = await clmsClient.AvailableLicenses(request, m_authTokens.AccessToken);
                AvailableLicensesResponse response = ProcessEndpointResult(endpointResult);

                if (response.ResponseType == ECommonResponseType.Error)
                {
                    throw new RuntimeException($"License server returned an error when obtaining available licenses: {response.ErrorMessage}");
                }
                else if (response.Licenses == null)
                {
                    return null;
                }
                else
                {
                    // Sort the features by tag/name and activations (first those that consume activations, second by expiration date and
                    // third by remaining activations). This will make the features of each type appear grouped.

                    var availableLicenses = response.Licenses.OrderBy(l => l.FeatureTag)
                                                             .ThenBy(l => l.ConsumesActivation)
                                                             .ThenBy(l => l.RemainingActivations > 0)
                                                             .ThenBy(l => l.ExpirationDate ?? DateTime.MaxValue)
                                                             .ThenBy(l => l.RemainingActivations);

                    // Built in sorted order because IsNotPreferred depends on the entry before it.
                    List <AvailableLicenseInfo> list = new();
                    AvailableLicenseInfo previous = null;

                    foreach (AvailableLicenseResponse l in availableLicenses)
                    {
                        // Within one feature tag, a license that consumes activations after one
                        // that does not is marked not preferred, and the mark carries on to later
                        // entries with the same tag. Example for tag A sorted [X no-consume, Y
                        // consume, Z consume]: X false, Y true, Z true. The first entry of each
                        // tag is always false.
                        AvailableLicenseInfo i = new()
                        {
                            FeatureTag = l.FeatureTag,
                            FeatureName = LicenseStore.SupportedFeatures[l.FeatureTag],
                            LicenseTag = l.LicenseTag,
                            ExpirationDate = l.ExpirationDate,
                            RemainingActivations = l.RemainingActivations,
                            ConsumesActivation = l.ConsumesActivation,
                            IsNotPreferred = previous?.FeatureTag == l.FeatureTag &&
                                             (previous.IsNotPreferred || (!previous.ConsumesActivation && l.ConsumesActivation))
                        };

                        list.Add(i);
                        previous = i;
                    }

                    return list;
                }
            }
            else
            {
                return null;
            }
        }




        /// <summary>
        /// Does nothing when the access token is not valid. The local store is not changed here;
        /// the license is stored when a later update returns it.
        /// </summary>
        internal async Task AssignLicense(string licenseTag)
        {
            if (m_authTokens.IsAccessTokenValid)
            {
                ClmsClient clmsClient = new(UserConfig.ServerUrl);
                AssignLicenseRequest request = new()
                {
                    Vendor = ApplicationInfo.VendorName,
                    AppId = ApplicationInfo.AppId,
                    AppVer = ApplicationInfo.AppVersion,
                    ClientVer = LIBRARY_VERSION,
                    LicenseId = licenseTag,
                    NodeId = m_computerInfo.NodeId.EncodedValue
                };

                EndpointResult<AssignLicenseResponse> endpointResult = await clmsClient.AssignLicense(request, m_authTokens.AccessToken);
                AssignLicenseResponse response = ProcessEndpointResult(endpointResult);

                if (response.ResponseType == ECommonResponseType.Error)
                {
                    throw new RuntimeException($"License server returned an error when obtaining available licenses: {response.ErrorMessage}");
                }
            }
        }




        /// <summary>
        /// Does nothing when the access token is not valid; as with assignment, the store only
        /// changes when a later update reports the feature as not active.
        /// </summary>
        internal async Task UnassignLicense(string licenseTag)
        {
            if (m_authTokens.IsAccessTokenValid)
            {
                ClmsClient clmsClient = new(UserConfig.ServerUrl);
                UnassignLicenseRequest request = new()
                {
                    Vendor = ApplicationInfo.VendorName,
                    AppId = ApplicationInfo.AppId,
                    AppVer = ApplicationInfo.AppVersion,
                    ClientVer = LIBRARY_VERSION,
                    LicenseId = licenseTag,
                    NodeId = m_computerInfo.NodeId.EncodedValue
                };

                EndpointResult<UnassignLicenseResponse> endpointResult = await clmsClient.UnassignLicense(request, m_authTokens.AccessToken);
                UnassignLicenseResponse response = ProcessEndpointResult(endpointResult);

                if (response.ResponseType == ECommonResponseType.Error)
                {
                    throw new RuntimeException($"License server returned an error when obtaining available licenses: {response.ErrorMessage}");
                }
            }
        }




        /// <summary>
        /// The field is cleared before throwing, so each stored error is reported once.
        /// </summary>
        private void CheckRefreshTaskErrorMessage()
        {
            if (m_refreshTaskErrorMessage != null)
            {
                string errorMessage = m_refreshTaskErrorMessage;
                m_refreshTaskErrorMessage = null;
                throw new RuntimeException(errorMessage);
            }
        }




        /// <summary>
        /// The refresh token is checked only here, so if no user is logged in at construction no
        /// loop runs until the next start, such as after the dialog closes.
        /// </summary>
        private void StartRefreshTask(bool startDelayed)
        {
            /// When the refresh interval is 0 the refresh task is completely disabled and the application needs to call
            /// the <see cref="UpdateAssignedLicenses>"/> method explicitly.

            if (m_authTokens.IsRefreshTokenValid && m_refreshInterval > 0)
            {
                /// Because we need to use asynchronous methods (await delay) within our loop, we are using our own custom task instead
                /// of the perhaps more simple Task.Delay method (see also https://stackoverflow.com/questions/27261577/task-run-with-parameter)
                /// to perform the license refresh. The main thread can then simply cancel the task in case a refresh is not needed.
                /// 
                /// The FromAsync(BeginProcess, EndProcess, TaskCreationOptions.LongRunning) approach suggested by Stephen Cleary (see
                /// https://blog.stephencleary.com/2012/02/reporting-progress-from-async-tasks.html) did not seem to work for some reason
                /// (the AppDomain keeps executing the loop after the application has exited).

                _ = Task.Run(async () => await DoStartRefreshTask(startDelayed));     // Need to discard the task since we don't need to wait for it
            }
        }




        /// <summary>
        /// Runs on a pool thread from StartRefreshTask, waits for any earlier loop to be fully
        /// stopped, then creates a fresh cancellation source and starts the loop.
        /// </summary>
        private async Task DoStartRefreshTask(bool startDelayed)
        {
            await WaitUntilRefreshTaskIsStoppedAsync();

            m_refreshTaskCancelTokenSource = new();
            CancellationToken cancelToken = m_refreshTaskCancelTokenSource.Token;

            m_refreshTask = Task.Run(async () =>
            {
                // Delayed starts wait a full interval first; a cancellation during this wait makes
                // the loop condition below false at once.
                if (startDelayed)
                {
                    await WaitRefreshIntervalAsync(cancelToken);
                }

                // Ends when cancellation is requested or the refresh token stops being valid, for
                // example after a 401 or 403 clears the tokens.
                while (!cancelToken.IsCancellationRequested && m_authTokens.IsRefreshTokenValid)
                {
                    // Exceptions are stored as a message instead of ending the loop, so a failed
                    // update is retried after the next interval.
                    m_updateTask = Task.Run(async () =>
                    {
                        try
                        {
                            await DoUpdateAssignedLicenses();
                        }
                        catch (Exception e)
                        {
                            m_refreshTaskErrorMessage = e.Message;
                        }
                    });

                    await m_updateTask;
                    // Cleared after each update so UpdateAssignedLicenses runs its own update
                    // between iterations.
                    m_updateTask = null;

                    await WaitRefreshIntervalAsync(cancelToken);
                }
            });
        }




        private async Task WaitRefreshIntervalAsync(CancellationToken cancelToken)
        {
            // The continuation swallows the cancellation exception, so cancelling just ends the
            // wait early. With the default of 60 the wait is 60 minutes.
            await Task.Delay(TimeSpan.FromMinutes(m_refreshInterval), cancelToken).ContinueWith(_ => { }, CancellationToken.None);
        }




        /// <summary>
        /// Returns at once. The wrapper task waits for the loop to end, then disposes the
        /// cancellation source and clears the fields that DoStartRefreshTask checks before starting
        /// again. With no loop running nothing happens.
        /// </summary>
        private void StopRefreshTask()
        {
            /// We can't stop a running task, we can only cancel it pro-actively. But since for our purposes we can wait until
            /// we have to stop it, instead of this design for long-running loops (https://learn.microsoft.com/en-us/dotnet/standard/threading/cancellation-in-managed-threads)
            /// we opted to just wrap it in another task (see https://github.com/dotnet/runtime/issues/22972)

            if (m_refreshTask != null)
            {
                m_refreshTaskCancelTokenSource.Cancel();

                m_waitRefreshTaskStopTask = Task.Run(async () =>
                {
                    await m_refreshTask;

                    m_refreshTaskCancelTokenSource?.Dispose();
                    m_refreshTaskCancelTokenSource = null;
                    m_refreshTask = null;
                    m_waitRefreshTaskStopTask = null;
                });
            }
        }




        /// <summary>
        /// The field is copied to a local because the wrapper sets it to null when it completes.
        /// </summary>
        private async Task WaitUntilRefreshTaskIsStoppedAsync()
        {
            Task t = m_waitRefreshTaskStopTask;

            if (t != null)
            {
                await t;
            }
        }




        /// <summary>
        /// Calls the server only when the refresh token is valid and the access token is not. The
        /// renewed tokens are saved; an authorization failure clears them through
        /// ProcessEndpointResult and throws.
        /// </summary>
        private async Task RefreshAuthTokens()
        {
            // In case available licenses are requested while the pro-active thread is refreshing the tokens
            // it could happen that the token is valid until we read the slot afterwards and attempt to use
            // it when it is in fact invalid, therefore in the worst case we end up with some false positives

            if (m_authTokens.IsRefreshTokenValid && !m_authTokens.IsAccessTokenValid)
            {
                ClmsClient client = new(UserConfig.ServerUrl);
                EndpointResult<LoginResponse> result = await client.RefreshToken(m_authTokens.RefreshToken);

                LoginResponse response = ProcessEndpointResult(result);
                SetAuthTokens(response, true);
            }
        }




        /// <summary>
        /// Renews tokens first, then sends the features held in the store and applies the server's
        /// answer. Returns true without a request when there is still no valid access token.
        /// </summary>
        private async Task<bool> DoUpdateAssignedLicenses()
        {
            await RefreshAuthTokens();

            if (m_authTokens.IsAccessTokenValid)
            {
                ClmsClient clmsClient = new(UserConfig.ServerUrl);
                UpdateLicensesRequest request = new()
                {
                    Vendor = ApplicationInfo.VendorName,
                    AppId = ApplicationInfo.AppId,
                    AppVer = ApplicationInfo.AppVersion,
                    ClientVer = LIBRARY_VERSION,
                    Features = GetFeaturesForUpdateRequest(),
                    NodeId = m_computerInfo.NodeId.EncodedValue
                };

                EndpointResult<UpdateLicensesResponse> endpointResult = await clmsClient.UpdateLicenses(request, m_authTokens.AccessToken);
                UpdateLicensesResponse response = ProcessEndpointResult(endpointResult);

                if (response.ResponseType == EUpdateLicensesResponseType.Error)
                {
                    throw new RuntimeException($"License server returned an error when checking licenses: {response.ErrorMessage}");
                }
                else if (response.ResponseType == EUpdateLicensesResponseType.ComputerNotFound)
                {
                    // After registering, no licenses are processed in this call; they arrive with
                    // a later update.
                    await RegisterComputer(clmsClient);
                    return true;
                }
                else if (response.ResponseType == EUpdateLicensesResponseType.LicenseChanges)
                {
                    // A changes response without a feature list is treated as an error instead of
                    // an empty change.
                    if (response.Features == null)
                    {
                        throw new RuntimeException("License update received without features status");
                    }

                    ProcessLicenses(response.Features);
                    return true;
                }

                // Returns false only for a response type other than Error, ComputerNotFound or LicenseChanges.
                // When there is no valid access token, the update counts as done and returns true.
                return false;
            }
            else
            {
                return true;
            }
        }




        /// <summary>
        /// Sends the machine name and hardware ids; ComputerId is the same node id sent as NodeId
        /// in the other requests.
        /// </summary>
        private async Task RegisterComputer(ClmsClient clmsClient)
        {
            RegisterComputerRequest request = new()
            {
                Vendor = ApplicationInfo.VendorName,
                AppId = ApplicationInfo.AppId,
                AppVer = ApplicationInfo.AppVersion,
                ClientVer = LIBRARY_VERSION,
                Name = GetComputerName(),
                ProcessorId = m_computerInfo.ProcessorId,
                MotherboardId = m_computerInfo.MotherboardId,
                SystemDriveId = m_computerInfo.SystemDriveId,
                NetIfIds = m_computerInfo.NetIfIds,
                ComputerId = m_computerInfo.NodeId.EncodedValue
            };

            EndpointResult<RegisterComputerResponse> response = await clmsClient.RegisterComputer(request, m_authTokens.AccessToken);
            RegisterComputerResponse responseBody = ProcessEndpointResult(response);

            if (responseBody.ResponseType == ECommonResponseType.Error)
            {
                throw new RuntimeException($"License server returned an error when obtaining available licenses: {responseBody.ErrorMessage}");
            }
        }




        /// <summary>
        /// A null status code means no HTTP response was received. For any other status except 401
        /// and 403 the body is returned whenever one is present, so server-side errors are left to
        /// the caller's ResponseType checks.
        /// </summary>
        private T ProcessEndpointResult<T>(EndpointResult<T> endpointResult) where T: class
        {
            if (endpointResult.StatusCode == null)
            {
                throw new RuntimeException($"Cannot connect to the license server: {endpointResult.ErrorMessage}");
            }
            else if (endpointResult.StatusCode == HttpStatusCode.Unauthorized ||
                     endpointResult.StatusCode == HttpStatusCode.Forbidden)
            {
                // Clearing the in-memory tokens makes IsUserLoggedIn false and ends the background
                // loop at its next check.
                SetAuthTokens(null, false);
                throw new RuntimeException("Authentication expired, please login again.");
            }
            else
            {
                if (endpointResult.Response == null)
                {
                    throw new RuntimeException($"Error connecting to the license server: {endpointResult.ErrorMessage}");
                }

                return endpointResult.Response;
            }
        }




        /// <summary>
        /// Feature states other than ActiveNewLicense and NotActive are ignored.
        /// </summary>
        private void ProcessLicenses(IEnumerable<FeatureUpdateResponse> featureStatusList)
        {
            foreach (FeatureUpdateResponse featureStatus in featureStatusList)
            {
                switch (featureStatus.State)
                {
                    case EFeatureState.ActiveNewLicense:
                        if (string.IsNullOrEmpty(featureStatus.LicenseText))
                        {
                            throw new RuntimeException("License update received without license text");
                        }

                        try
                        {
                            // The event is raised only after the license has been added to the
                            // store.
                            LicenseStore.AddFeatureLicense(featureStatus.LicenseText, featureStatus.FeatureTag);
                            NotifyFeatureLicenseUpdated(featureStatus.FeatureTag, true);
                        }
                        catch(Exception e)
                        {
                            // Any exception here, including one thrown by an event handler, stops
                            // processing of the remaining entries; entries already handled stay
                            // applied.
                            throw new InvalidOperationException($"License update error: {e.Message}");
                        }

                        break;

                    case EFeatureState.NotActive:
                        // The event is raised only when the store reports that a license was
                        // actually deleted.
                        if (LicenseStore.DeleteFeatureLicense(featureStatus.FeatureTag))
                        {
                            NotifyFeatureLicenseUpdated(featureStatus.FeatureTag, false);
                        }
                        
                        break;
                }
            }
        }




        private static string GetComputerName()
        {
            return Environment.MachineName;
        }




        /// <summary>
        /// One entry per feature in the store, with a null signature id for a feature that has no
        /// assigned license.
        /// </summary>
        private List<FeatureUpdateRequest> GetFeaturesForUpdateRequest()
        {
            List<FeatureUpdateRequest> features = new();

            foreach ((string featureTag, IAssignedLicenseInfo assignedLicense) in LicenseStore.Features)
            {
                string signatureId = assignedLicense?.SignatureId;
                features.Add(new() { FeatureTag = featureTag, LicenseSignatureId = signatureId });
            }

            return features;
        }




        private void NotifyFeatureLicenseUpdated(string featureTag, bool isActive)
        {
            // The null-conditional call avoids an exception when no handler is subscribed.
            FeatureLicenseUpdated?.Invoke(featureTag, isActive);
        }
    }
}
