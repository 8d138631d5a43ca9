/*
 * Code-behind for the plain text attribute value cell; the constructor only loads its XAML markup.
 */
using System.Windows.Controls;

namespace PelteRa.Views.Components.StructuredDocuments.TabularEditor.AttributeValues
{
	public partial class PlainTextAttributeValueView : UserControl
	{
		#region Constructors and Destructor

		public PlainTextAttributeValueView()
		{
			InitializeComponent();
		}
		#endregion
	}
}
