using System.Windows.Controls;

namespace PelteRa.Views.Components.StructuredDocuments.TabularEditor.AttributeValues
{
	public partial class RichTextAttributeValueView : UserControl
	{
		#region Constructors and Destructor

		/// <summary>
		/// Code-behind for the rich-text attribute value cell; its layout lives in XAML.
		/// </summary>
		public RichTextAttributeValueView()
		{
			InitializeComponent();
		}
		#endregion
	}
}
