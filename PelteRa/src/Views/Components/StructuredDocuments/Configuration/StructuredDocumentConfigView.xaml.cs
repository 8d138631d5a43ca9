/*
 * Code-behind for the structured document configuration control; the constructor only loads its
 * XAML markup.
 */
using System.Windows.Controls;

namespace PelteRa.Views.Components.StructuredDocuments.Configuration
{
	public partial class StructuredDocumentConfigView : UserControl
	{
		#region Constructors and Destructor

		public StructuredDocumentConfigView()
		{
			InitializeComponent();
		}
		#endregion
	}
}
