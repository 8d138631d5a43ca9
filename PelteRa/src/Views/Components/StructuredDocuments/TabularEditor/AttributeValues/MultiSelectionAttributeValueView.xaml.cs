/*
 * Code-behind for the multi-selection attribute value cell; the constructor only loads its XAML
 * markup.
 */
using System.Windows.Controls;

namespace PelteRa.Views.Components.StructuredDocuments.TabularEditor.AttributeValues
{
	public partial class MultiSelectionAttributeValueView : UserControl
	{
		#region Constructors and Destructor

		public MultiSelectionAttributeValueView()
		{
			InitializeComponent();
		}
		#endregion
	}
}
