/*
 * Code-behind for the computed attribute value cell; the constructor only loads its XAML markup.
 */
using System.Windows.Controls;

namespace PelteRa.Views.Components.StructuredDocuments.TabularEditor.AttributeValues
{
	public partial class ComputedAttributeValueView : UserControl
	{
		#region Constructors and Destructor

		public ComputedAttributeValueView()
		{
			InitializeComponent();
		}
		#endregion
	}
}
