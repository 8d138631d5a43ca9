/*
 * Chooses which view shows a configuration page, based on the page's view model. The shared MVVM
 * selector base calls GetViewTypeForItem. At present only the item-types page has a matching view.
 */
using System;

using Utilities.DotNet.WPF.MVVM;
using PelteRa.ViewModels.Components.StructuredDocuments.Configuration.Pages;
using PelteRa.Views.Components.StructuredDocuments.Configuration.Pages;

namespace PelteRa.Views.Components.StructuredDocuments.Configuration
{
	class StructuredDocumentConfigTabSelector : MvvmDataTemplateSelector
	{
		#region Inherited Methods
		/// <summary>
		/// A StructuredDocumentItemTypesConfigVM gets the item-types view. Any other item, null
		/// included, falls to the discard arm and gives null.
		/// </summary>
		protected override Type GetViewTypeForItem(object item) => item switch
		{
			StructuredDocumentItemTypesConfigVM => typeof(StructuredDocumentItemTypesConfigView),
			_ => null
		};
			#endregion
	}
}
