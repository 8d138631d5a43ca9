using CommandLine;
using I18N.DotNet.Services;
using PelteRa.Assessment.Core;
using PelteRa.Controls;
using PelteRa.Dialogs.Identity;
using PelteRa.Models;
using PelteRa.Models.Common.Navigation;
using PelteRa.Services.Filesystem;
using PelteRa.Services.Identity;
using PelteRa.Services.Navigation;
using PelteRa.Services.Security;
using PelteRa.ViewModels.Services.JumpLists;
using PelteRa.ViewModels.Services.Navigation;
using PelteRa.Views;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using Utilities.DotNet.Services;

namespace PelteRa
{
	#region Class App

	/// <summary>
	/// The application
	/// </summary>
	public partial class App : Application
	{
		private readonly DeepLinkChannel m_deepLinks = new DeepLinkChannel();

		#region Properties

		public static string Name { get; }

		public static string Version { get; }

		public static Version AssemblyVersion { get; }

		public static string Description { get; }

		public static string Copyright { get; }

		public static string CompanyName => "Vallarix";

		public static string CompanyWeb { get; }

		public static string Title => Name ?? "";

		#endregion

		#region Constructors

		static App()
		{
			var assembly = Assembly.GetEntryAssembly();
			AssemblyVersion = assembly.GetName().Version;

			var versionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);

			Name = versionInfo.ProductName;
			Version = versionInfo.ProductVersion;

			// Filter out any build/hash info i.e. for 0.1.0+1107052118
			Version = Regex.Replace(Version, @"\+.*", "");

			Copyright = versionInfo.LegalCopyright;
			Description = versionInfo.Comments;
			CompanyWeb = versionInfo.CompanyName;
		}

		#endregion

		#region Methods

		#region Events Handling

		void OnStartup(object sender, StartupEventArgs e)
		{
			// The parser writes help and errors into this writer instead of the console, so any
			// text here means parsing failed or help was asked for.
			var commandLineErrorWriter = new StringWriter();
			var parser = new Parser(config => config.HelpWriter = commandLineErrorWriter);
			var cmdResult = parser.ParseArguments<CommandLineOptions>(e.Args);

			var cmdOutputError = commandLineErrorWriter.ToString();
			// Startup stops on any parser output; without this check the window would open with no
			// options applied.
			if (cmdOutputError.Length > 0)
			{
				MessageBox.Show(cmdOutputError, "Command-line Error", MessageBoxButton.OK, MessageBoxImage.Error);
				Shutdown();
				return;
			}

			string fileToOpenPath = null;
			var registerUriScheme = false;
			var unregisterUriScheme = false;

			// WithParsed runs only on success, so the defaults above stand when parsing yields
			// nothing.
			cmdResult.WithParsed(opts =>
			{
				fileToOpenPath = opts.FileToOpenPath;
				registerUriScheme = opts.RegisterUriScheme;
				unregisterUriScheme = opts.UnregisterUriScheme;
			});

			// Registration options run to completion without ever showing the window.
			if (registerUriScheme || unregisterUriScheme)
			{
				HandleUriSchemeRequest(registerUriScheme);
				Shutdown();
				return;
			}

			// A deep link arrives as the command-line argument. Register before
			// resolving the hand-off so the delegate is in place the moment another
			// instance completes its hand-off.
			if (PelteRaDeepLink.IsDeepLink(fileToOpenPath))
			{
				// Take over when no other instance is running; otherwise hand the
				// link to it and leave.
				if (!m_deepLinks.TryAcquire(OnDeepLinkReceived))
				{
					// A false result falls through and this instance starts and opens the link
					// itself.
					if (DeepLinkChannel.TrySend(fileToOpenPath, TimeSpan.FromSeconds(5)))
					{
						Shutdown();
						return;
					}
					// The owner vanished between our probe and our send: take over.
				}
			}
			else
			{
				// A plain start still tries to own the channel so later deep links reach this
				// instance; failing to own it does not stop startup.
				m_deepLinks.TryAcquire(OnDeepLinkReceived);
			}

			try
			{
				var jumpListManager = ServiceProvider.GetGlobalService<IJumpListManager>();

				// Route credential/key prompts through the passphrase dialog, on the
				// Dispatcher whatever thread asks.
				CurrentUser.PassphrasePrompt = reason =>
				{
					// Prompts may come from worker threads; the dialog must be built on the
					// Dispatcher thread, so such callers block until it returns.
					if (!Dispatcher.CheckAccess())
						return Dispatcher.Invoke(() => PassphrasePromptWindow.Prompt(reason));
					return PassphrasePromptWindow.Prompt(reason);
				};

				var mainWindow = new MainWindow();

				// Restore the persisted docking/auto-hide layout before the main window
				// binds into it. A corrupted or missing layout must never stop the
				// application from starting, so any failure simply falls back to the
				// default layout.
				try
				{
					// Runs before MainWindow is assigned and shown, so the window first appears
					// with the restored layout.
					ServiceProvider.GetGlobalService<PelteRa.Models.UserSettings.Workspace.IWorkspaceUserSettingsManager>()
						.RestoreWorkspaceLayout(mainWindow);
				}
				catch (Exception)
				{
					// Leave the application running with the default workspace layout.
				}

				// Show comes before opening the file or link so any dialog these raise has a
				// visible owner.
				MainWindow = mainWindow;
				MainWindow.Show();

				// Prefer a deep link; otherwise open the given file.
				if (PelteRaDeepLink.TryParse(fileToOpenPath, out var deepLink))
					mainWindow.ViewModel.OpenDeepLinkAsync(deepLink);
				else if (fileToOpenPath != null)
					mainWindow.ViewModel.OpenFile(fileToOpenPath);
			}
			catch (Exception exception)
			{
				// Any startup failure shows the full exception text and ends the process instead
				// of leaving it with no window.
				MessageBox.Show(exception.ToString(), "Application Startup Unexpected Error", MessageBoxButton.OK, MessageBoxImage.Error);
				Shutdown();
			}
		}

		void OnExit(object sender, ExitEventArgs e)
		{
			// Released first so no hand-off arrives while the application is shutting down.
			m_deepLinks.Dispose();

			// Empty the recycle bin on the way out so deleted plaintext never outlives
			// the session.
			ServiceProvider.GetGlobalService<IRecycleBinManager>().Clear();
		}

		/// <summary>
		/// Handle a deep link handed off from another instance.
		/// </summary>
		/// <param name="uri">The deep-link text exactly as the other instance received it.</param>
		private void OnDeepLinkReceived(string uri)
		{
			// The hand-off callback may run off the UI thread, so all window work is queued onto
			// the Dispatcher.
			Dispatcher.InvokeAsync(async () =>
			{
				// Links arriving before the main window exists, or after it is replaced by another
				// window type, are dropped.
				if (MainWindow is MainWindow window)
				{
					ActivateWindow(window);

					// Only our own links are honoured. A link collected from a handed-off
					// argument is as untrusted as any other caller-supplied value.
					if (PelteRaDeepLink.TryParse(uri, out var deepLink))
						await window.ViewModel.OpenDeepLinkAsync(deepLink);
				}
			});
		}

		static void ActivateWindow(Window window)
		{
			// Activate does not restore a minimized window, so the state is reset first.
			if (window.WindowState == WindowState.Minimized)
				window.WindowState = WindowState.Normal;

			window.Show();
			window.Activate();

			// `Activate` alone does not raise a window that is already behind others.
			window.Topmost = true;
			window.Topmost = false;
			window.Focus();
		}

		static void HandleUriSchemeRequest(bool register)
		{
			// Register and Unregister return an empty string on success and the failure text
			// otherwise.
			var registration = new UriSchemeRegistration(null);
			var failure = register ? registration.Register(null) : registration.Unregister();

			var scheme = "peltera://";
			if (failure.Length > 0)
			{
				MessageBox.Show(
					$"The {scheme} links could not be {(register ? "registered" : "unregistered")}:\n\n{failure}",
					Name, MessageBoxButton.OK, MessageBoxImage.Error);

				return;
			}

			MessageBox.Show(
				register
					? $"{scheme} links now open this copy of {Name}."
					: $"{scheme} links no longer open {Name}.",
				Name, MessageBoxButton.OK, MessageBoxImage.Information);
		}

		#endregion

		#endregion

		/// <summary>
		/// Command-line options accepted on process startup.
		/// </summary>
		private sealed class CommandLineOptions
		{
			// Optional: a registration request names no file.
			[Value(0, Required = false, HelpText = "Path of the file to open, or a peltera:// link to follow.")]
			public string FileToOpenPath { get; set; }

			[Option("register-uri-scheme", HelpText = "Make peltera:// links open this copy of the application, then exit.")]
			public bool RegisterUriScheme { get; set; }

			[Option("unregister-uri-scheme", HelpText = "Stop peltera:// links from opening this application, then exit.")]
			public bool UnregisterUriScheme { get; set; }
		}
	}

	#endregion
}
