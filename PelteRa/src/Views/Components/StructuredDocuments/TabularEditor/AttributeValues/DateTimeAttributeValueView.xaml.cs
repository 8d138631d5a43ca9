/*
 * Code-behind for the date-time attribute value cell; the constructor only loads its XAML markup.
 */
using System.Windows.Controls;

namespace PelteRa.Views.Components.StructuredDocuments.TabularEditor.AttributeValues
{
	public partial class DateTimeAttributeValueView : UserControl
	{
		#region Constructors and Destructor

		public DateTimeAttributeValueView()
		{
			InitializeComponent();
		}
		#endregion
	}
}
