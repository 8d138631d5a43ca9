/*
 * Code-behind for the boolean attribute value cell; the constructor only loads its XAML markup.
 */
using System.Windows.Controls;

namespace PelteRa.Views.Components.StructuredDocuments.TabularEditor.AttributeValues
{
	public partial class BooleanAttributeValueView : UserControl
	{
		#region Constructors and Destructor

		public BooleanAttributeValueView()
		{
			InitializeComponent();
		}
		#endregion
	}
}
