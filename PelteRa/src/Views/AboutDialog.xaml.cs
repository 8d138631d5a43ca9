using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;

namespace PelteRa.Views
{
	#region Class AboutDialog

	public partial class AboutDialog : Window
	{
		#region Properties

		public static string AppName => App.Name;


		public static string Version => "Version " + App.Version;

		public static string Copyright => App.Copyright;

		public static string Description => App.Description;


		public static string CompanyName => App.CompanyName;

		/// <summary>
		/// Builds a new Uri on each read; a CompanyWeb that does not form a valid host throws here
		/// when the dialog binds it.
		/// </summary>
		public static Uri CompanyUrl => new Uri("https://" + App.CompanyWeb);

		public static string CompanyWeb => App.CompanyWeb;

		#endregion

		#region Constructors

		public AboutDialog() => InitializeComponent();

		#endregion

		#region Events Handling

		private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
		{
			// UseShellExecute is required on .NET 8 to open a URL in the default browser; without
			// it Process.Start tries to run the text as an executable.
			Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
			// Marks the navigation handled so the Hyperlink does not also try to navigate inside
			// the window.
			e.Handled = true;
		}

		#endregion
	}

	#endregion
}
