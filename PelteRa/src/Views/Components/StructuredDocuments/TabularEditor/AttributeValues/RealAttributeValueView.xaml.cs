/*
 * Code-behind for the real-number attribute value cell; the constructor only loads its XAML
 * markup.
 */
using System.Windows.Controls;

namespace PelteRa.Views.Components.StructuredDocuments.TabularEditor.AttributeValues
{
	public partial class RealAttributeValueView : UserControl
	{
		#region Constructors and Destructor

		public RealAttributeValueView()
		{
			InitializeComponent();
		}
		#endregion
	}
}
