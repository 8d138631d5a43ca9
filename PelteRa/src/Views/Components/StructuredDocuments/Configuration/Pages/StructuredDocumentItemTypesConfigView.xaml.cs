/*
 * Code-behind for a XAML user control; the constructor only loads its markup, so its layout and
 * bindings live in the XAML.
 */
using System.Windows.Controls;

namespace PelteRa.Views.Components.StructuredDocuments.Configuration.Pages
{
	public partial class StructuredDocumentItemTypesConfigView : UserControl
	{
		#region Constructors and Destructor

		public StructuredDocumentItemTypesConfigView()
		{
			InitializeComponent();
		}
		#endregion
	}
}
