/*
 * Picks the editor view for each attribute value cell of the tabular editor. SelectTemplate first
 * handles cells that should stay blank. Every other cell goes to the MVVM base class, which asks
 * GetViewTypeForItem for the view type matching the cell's view model.
 */
using System;
using System.Windows;

using Utilities.DotNet.WPF.MVVM;
using PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.AttributeValues;
using PelteRa.ViewModels.Services.Jira;

namespace PelteRa.Views.Components.StructuredDocuments.TabularEditor.AttributeValues
{
	class AttributeValueTemplateSelector : MvvmDataTemplateCreator
	{
		#region Inherited Methods
		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			// The null check runs first, so IsInapplicableCell never receives null. For both blank
			// cases the template's visual tree is a bare FrameworkElement, so the cell draws
			// nothing.
			if (item is null || JiraSyncOperations.IsInapplicableCell(item))
				return new DataTemplate {VisualTree = new FrameworkElementFactory(typeof(FrameworkElement))}; // Empty

			return base.SelectTemplate(item, container);
		}
		/// <summary>
		/// The match is on the item's runtime type: each of the nine attribute value view models
		/// gets its own view, and anything else gives null.
		/// </summary>
		protected override Type GetViewTypeForItem(object item) => item switch
		{
			IntegerAttributeValueVM           => typeof(AttributeValues.IntegerAttributeValueView),
			RealAttributeValueVM              => typeof(AttributeValues.RealAttributeValueView),
			PlainTextAttributeValueVM         => typeof(AttributeValues.PlainTextAttributeValueView),
			RichTextAttributeValueVM          => typeof(AttributeValues.RichTextAttributeValueView),
			SingleSelectionAttributeValueVM   => typeof(AttributeValues.SingleSelectionAttributeValueView),
			MultiSelectionAttributeValueVM    => typeof(AttributeValues.MultiSelectionAttributeValueView),
			BooleanAttributeValueVM           => typeof(AttributeValues.BooleanAttributeValueView),
			DateTimeAttributeValueVM          => typeof(AttributeValues.DateTimeAttributeValueView),
			ComputedAttributeValueVM          => typeof(AttributeValues.ComputedAttributeValueView),
			_ => null
		};
		#endregion
	}
}
