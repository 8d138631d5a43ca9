/*
 * Backs the login dialog. It holds the username, password and server URL, validates the server,
 * and on Connect logs in through ClmsClient and hands the returned tokens to the LicenseManager.
 * Each input setter re-queries ConnectCommand, whose predicate calls ValidateServer, and the
 * IDataErrorInfo indexer calls ValidateServer for the Server field too. ValidateServer also
 * records m_serverValid and re-queries ForgotPasswordCommand, so that command follows the most
 * recent validation. A successful login closes the dialog with true.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using Utilities.DotNet;
using Utilities.DotNet.WPF.Commands;
using Utilities.DotNet.WPF.MVVM;
using Vallarix.LMS.WebService.Client;

namespace Vallarix.LMS.LicenseManagement.ViewModels
{
    internal class ServerConnectionVM : MvvmDialogViewModel, INotifyPropertyChanged, IDataErrorInfo
    {
        private readonly LicenseManager m_licenseManager;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Username
        {
            get => m_username;
            set
            {
                if (string.Equals(m_username, value, StringComparison.Ordinal))
                    return;

                m_username = value;
                OnInputUpdated();
                OnPropertyChanged();
            }
        }

        public SecureString Password
        {
            get => m_password;
            set
            {
                if (Equals(m_password, value))
                    return;

                m_password = value;
                OnInputUpdated();
                OnPropertyChanged();
            }
        }

        public string Server
        {
            get => m_server;
            set
            {
                if (string.Equals(m_server, value, StringComparison.Ordinal))
                    return;

                m_server = value;
                OnInputUpdated();
                OnPropertyChanged();
            }
        }

        public IEnumerable<string> DefaultServers { get; } = new[] { "licenses.example" };

        public bool IsAdvancedOptionsVisible
        {
            get => m_isAdvancedOptionsVisible;
            set
            {
                if (m_isAdvancedOptionsVisible == value)
                    return;

                m_isAdvancedOptionsVisible = value;
                OnPropertyChanged();
            }
        }

        public IDelegateCommand ConnectCommand { get; }

        public IDelegateCommand ForgotPasswordCommand { get; }

        /// <summary>
        /// There is no object-level error; per-field errors come from the indexer.
        /// </summary>
        public string Error => null;

        public string this[string columnName]
        {
            get
            {
                // Only Server is validated; an empty string tells WPF binding validation there is
                // no error.
                if (columnName == nameof(Server))
                    return ValidateServer(Server) ?? string.Empty;

                return string.Empty;
            }
        }

        private string m_username;
        /// <summary>
        /// Starts as an empty SecureString so Password.Length in CanConnect works before the
        /// password box reports anything.
        /// </summary>
        private SecureString m_password = new();
        private string m_server;
        private bool m_isAdvancedOptionsVisible;
        /// <summary>
        /// Starts true, so Forgot Password is enabled before the first validation.
        /// </summary>
        private bool m_serverValid = true;

        public ServerConnectionVM(LicenseManager licenseManager)
        {
            m_licenseManager = licenseManager;

            // The commands must exist before the properties are assigned, because the setters and
            // ValidateServer call RaiseCanExecuteChanged on them.
            ConnectCommand = new DelegateCommandAsync(OnConnect, CanConnect);
            ForgotPasswordCommand = new DelegateCommand(OnForgotPassword, CanForgotPassword);

            Username = m_licenseManager.UserConfig.Username;
            Server = m_licenseManager.UserConfig.ServerUrl;
            // Advanced options open when the saved server differs from the first default,
            // including when no server is saved and Server is null.
            IsAdvancedOptionsVisible = Server != DefaultServers.First();
        }

        /// <summary>
        /// Example: with a username and one password character but a server URL using the http
        /// scheme, ValidateServer returns a message and Connect stays disabled.
        /// </summary>
        private bool CanConnect()
            => !string.IsNullOrEmpty(Username) && Password.Length > 0 && ValidateServer(Server) == null;

        private async Task OnConnect()
        {
            // The username and server are saved before the login attempt, so they persist even if
            // it fails.
            m_licenseManager.UserConfig.Username = Username;
            m_licenseManager.UserConfig.ServerUrl = Server;
            m_licenseManager.UserConfig.Save();

            var password = SecureStringUtilities.ToPlainString(Password);
            var client = new ClmsClient(Server);
            var result = await client.Login(Username, password);

            if (result.Response != null)
            {
                // The tokens are handed over before the dialog closes with true, which OnLogin
                // treats as success.
                m_licenseManager.SetAuthTokens(result.Response, true);
                MvvmDialog.Close(true);
            }
            else
            {
                // Any failure clears the stored tokens. A 401 or 403 is reported as wrong
                // credentials; other failures show the client's error message.
                m_licenseManager.SetAuthTokens(null, true);

                if ((result.StatusCode == System.Net.HttpStatusCode.Unauthorized) || (result.StatusCode == System.Net.HttpStatusCode.Forbidden))
                    MessageBox.Show("Wrong username or password", "Login Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                else
                    MessageBox.Show(result.ErrorMessage, "Login Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private bool CanForgotPassword() => m_serverValid;

        private void OnForgotPassword()
        {
            if (!ParserUtilities.TryParseUri(Server, out var serverUri))
                return;

            // Only the host of the parsed server is kept; scheme, port and path are fixed, so any
            // port or path in the configured URL is dropped.
            var uriBuilder = new UriBuilder(serverUri.Host)
            {
                Scheme = Uri.UriSchemeHttps,
                Port = 443,
                Path = "/Account/ForgotPassword"
            };

            // UseShellExecute lets the system open the address with its default handler.
            Process.Start(new ProcessStartInfo { FileName = uriBuilder.ToString(), UseShellExecute = true });
        }

        /// <summary>
        /// Returns null when valid, otherwise an error message; a URL that parses but is not https
        /// is still rejected.
        /// </summary>
        private string ValidateServer(string server)
        {
            string message;

            if (!ParserUtilities.TryParseUri(server, out var serverUri))
                message = "Invalid server URL";
            else if (serverUri.Scheme != Uri.UriSchemeHttps)
                message = "Invalid server URL scheme";
            else     
                message = null;

            m_serverValid = message == null;
            ForgotPasswordCommand.RaiseCanExecuteChanged();
            
            return message;
        }

        private void OnInputUpdated()
            => ConnectCommand.RaiseCanExecuteChanged();

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => OnPropertyChanged(new PropertyChangedEventArgs(propertyName));

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
            => PropertyChanged?.Invoke(this, eventArgs);
    }
}
