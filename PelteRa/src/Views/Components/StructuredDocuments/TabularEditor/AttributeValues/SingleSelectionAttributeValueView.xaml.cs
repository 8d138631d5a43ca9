/*
 * Code-behind for the single-selection attribute value cell; the constructor only loads its XAML
 * markup.
 */
using System.Windows.Controls;

namespace PelteRa.Views.Components.StructuredDocuments.TabularEditor.AttributeValues
{
	public partial class SingleSelectionAttributeValueView : UserControl
	{
		#region Constructors and Destructor

		public SingleSelectionAttributeValueView()
		{
			InitializeComponent();
		}
		#endregion
	}
}
