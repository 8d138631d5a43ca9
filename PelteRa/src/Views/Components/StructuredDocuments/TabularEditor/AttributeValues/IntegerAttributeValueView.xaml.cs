/*
 * Code-behind for the integer attribute value cell; the constructor only loads its XAML markup.
 */
using System.Windows.Controls;

namespace PelteRa.Views.Components.StructuredDocuments.TabularEditor.AttributeValues
{
	public partial class IntegerAttributeValueView : UserControl
	{
		#region Constructors and Destructor

		public IntegerAttributeValueView()
		{
			InitializeComponent();
		}
		#endregion
	}
}
