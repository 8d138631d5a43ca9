/*
 * Decides where AvalonDock places newly shown tool anchorables. Unless one is headed for a
 * floating window, it gets fixed auto-hide sizes and docking limits. It is then added to the
 * anchorable pane whose Name matches the tool pane's Title.
 */
using AvalonDock.Layout;
using System.Linq;
using PelteRa.ViewModels;

namespace PelteRa.Views
{
	#region Class LayoutInitializer

	class LayoutInitializer : ILayoutUpdateStrategy
	{
		#region Methods

		public bool BeforeInsertAnchorable(LayoutRoot layout, LayoutAnchorable anchorableToShow, ILayoutContainer destinationContainer)
		{
			// Add LayoutAnchorable tools to the appropriate LayoutAnchorablePane, unless they are floating
			var maybeToolFloatingPane = (destinationContainer != null) ? destinationContainer.FindParent<LayoutFloatingWindow>() : null;
			if (maybeToolFloatingPane != null)
				return false;

			anchorableToShow.AutoHideWidth = 256;
			anchorableToShow.AutoHideHeight = 128;
			anchorableToShow.CanShowOnHover = false;
			anchorableToShow.CanDockAsTabbedDocument = false;

			if (anchorableToShow.Content is ToolPaneVM toolPane)
			{
				// Find the LayoutAnchorablePane named after the tool pane's title
				var toolAnchorablePane = Extensions.Descendents(layout).OfType<LayoutAnchorablePane>().FirstOrDefault(d => d.Name == ((toolPane).Title));
				if (toolAnchorablePane != null)
				{
					toolAnchorablePane.Children.Add(anchorableToShow);
					return true;
				}
			}

			// Returning false lets AvalonDock place the anchorable itself. This happens when the
			// content is not a ToolPaneVM or no pane has a matching name; the sizes and flags set
			// above still stand.
			return false;
		}

		public void AfterInsertAnchorable(LayoutRoot layout, LayoutAnchorable anchorableShown)
		{
		}

		/// <summary>
		/// Documents are never redirected here: returning false leaves every document's placement
		/// to AvalonDock.
		/// </summary>
		public bool BeforeInsertDocument(LayoutRoot layout, LayoutDocument anchorableToShow, ILayoutContainer destinationContainer) => false;

		public void AfterInsertDocument(LayoutRoot layout, LayoutDocument anchorableShown)
		{
		}

		#endregion
	}

	#endregion
}
