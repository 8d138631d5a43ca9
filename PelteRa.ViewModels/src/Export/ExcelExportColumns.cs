using PelteRa.Export;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Components.StructuredDocuments.Views;
using System.Collections.Generic;
using System.Linq;

namespace PelteRa.ViewModels.Export
{
    /// Resolves file-based excel exports: the document's views and their columns. A view
    /// export uses the view configuration's columns (name, column width, datatype); without
    /// a matching view, the columns of all attribute definitions are used (width default,
    /// first occurrence wins).
    public static class ExcelExportColumns
    {
        /// The document's view names, the default view first.
        public static IReadOnlyList<string> ViewNames(IStructuredDocument document)
        {
            // OrderByDescending is stable, so views keep their configured order after the default
            // one; with several defaults all come first.
            return document.Configuration.TabularViewConfigurations.OrderByDescending(v => v.IsDefault).Select(v => v.Name).ToList();
        }

        /// The default view's name, falling back to the first view; null without any view.
        public static string? DefaultViewName(IStructuredDocument document)
        {
            // With several default views the first in configuration order is taken.
            return document.Configuration.TabularViewConfigurations.FirstOrDefault(v => v.IsDefault)?.Name
                ?? document.Configuration.TabularViewConfigurations.FirstOrDefault()?.Name;
        }

        /// The view's columns, or all attribute definitions when no view of that name
        /// exists.
        public static IReadOnlyList<IAttributesExportConfiguration> ForView(IStructuredDocument document, string? viewName)
        {
            // Matched by exact name; a null name or an unknown view falls back to all attribute
            // definitions.
            var view = viewName != null ? document.Configuration.TabularViewConfigurations.FirstOrDefault(v => v.Name == viewName) : null;
            return view == null
                ? AllAttributes(document)
                : view.AttributeConfigurations
                    .Select<IStructuredDocumentTabularViewAttributeConfiguration, IAttributesExportConfiguration>(a => new AttributesExportConfiguration(a.Name, a.ColumnWidth * AttributesExportConfiguration.DIP_TO_POINT, AttributeDatatype(document, a.Name)))
                    .ToList();
        }

        private static IReadOnlyList<IAttributesExportConfiguration> AllAttributes(IStructuredDocument document)
        {
            // Attributes sharing a name across item types become one column, typed after the first
            // definition found.
            return document.Configuration.ItemTypes
                .SelectMany(t => t.AttributeDefinitions)
                .GroupBy(d => d.Name)
                .Select<IGrouping<string, Models.Common.Attributes.Definitions.IAttributeDefinition>, IAttributesExportConfiguration>(g => new AttributesExportConfiguration(g.Key, DEFAULT_COLUMN_WIDTH_POINTS, g.First().Type))
                .ToList();
        }

        private static Models.Common.Attributes.Datatypes.EAttributeDataType AttributeDatatype(IStructuredDocument document, string attributeName)
        {
            // The first item type defining the name decides the datatype; a view column no item
            // type defines exports as String.
            foreach (var itemType in document.Configuration.ItemTypes)
            {
                var definition = itemType.GetAttributeDefinition(attributeName);
                if (definition != null)
                    return definition.Type;
            }
            return Models.Common.Attributes.Datatypes.EAttributeDataType.PlainText;
        }

        private const double DEFAULT_COLUMN_WIDTH_POINTS = 100d;
    }
}
