using System.Windows;
using System.Windows.Controls;

using PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.AttributeValues;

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

		#region Event Handlers
		// Copy and paste go through the view model's filters, so only supported rich text content
		// leaves or enters the cell.
		private void OnCopying(object sender, DataObjectCopyingEventArgs e)
		{
			(DataContext as RichTextAttributeValueVM)?.CopyingCommand.Execute(e);
		}

		private void OnPasting(object sender, DataObjectPastingEventArgs e)
		{
			(DataContext as RichTextAttributeValueVM)?.PastingCommand.Execute(e);
		}
		#endregion
	}
}
