using System;
using System.Windows;
using System.Windows.Controls;
using PelteRa.ViewModels.Components.StructuredDocuments.Configuration;
using PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor;
using PelteRa.Views.Components.StructuredDocuments.Configuration;
using PelteRa.Views.Components.StructuredDocuments.TabularEditor;
using Utilities.DotNet.WPF.MVVM;

namespace PelteRa.Views.Components.StructuredDocuments
{
    /// <summary>
    /// Selector that selects the view type to render for a structured document view model:
    /// <see cref="StructuredDocumentConfigView"/> for a <see cref="StructuredDocumentConfigVM"/> and
    /// <see cref="StructuredDocumentTabularEditorView"/> for a <see cref="StructuredDocumentTabularEditorVM"/>.
    /// </summary>
    internal class StructuredDocumentViewSelector : MvvmDataTemplateSelector
    {
        /// <summary>
        /// Matching is by runtime type with "is", so subclasses of either view model map to the
        /// same view.
        /// </summary>
        protected override Type GetViewTypeForItem(Object item)
        {
            if (item is StructuredDocumentConfigVM)
                return typeof(StructuredDocumentConfigView);
            else if (item is StructuredDocumentTabularEditorVM)
                return typeof(StructuredDocumentTabularEditorView);

            // Any other item yields null despite the non-nullable return type.
            return null!;
        }
    }
}
