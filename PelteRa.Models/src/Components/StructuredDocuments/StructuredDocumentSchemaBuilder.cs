using System;
using System.Collections.Generic;
using System.Linq;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Datatypes.Implementation;
using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.Models.Components.StructuredDocuments.Implementation;
using PelteRa.Models.Components.StructuredDocuments.Items;
using PelteRa.Models.Components.StructuredDocuments.Items.Implementation;
using PelteRa.Models.Components.StructuredDocuments.Views;

namespace PelteRa.Models.Components.StructuredDocuments
{
    /// <summary>
    /// Declarative schema construction for an <see cref="IStructuredDocument"/>: adds item types
    /// with their attribute definitions and tabular view columns. Item types are created through
    /// <see cref="StructuredDocumentItemType.CreateNew"/>.
    /// </summary>
    public static class StructuredDocumentSchemaBuilder
    {
        /// <summary>
        /// One attribute's schema description. Type-specific settings (<paramref name="Choices"/>,
        /// <paramref name="MaxLength"/>, <paramref name="Expression"/>) are optional extras; a
        /// selection that does not allow empty selection starts with its first choice.
        /// </summary>
        public readonly record struct AttributeSpec(
            string Name,
            EAttributeDataType Type,
            IReadOnlyList<string>? Choices = null,
            int? MaxLength = null,
            bool Hidden = false,
            string? Expression = null,
            bool MultiSelect = false,
            bool AllowEmpty = false);

        /// <summary>
        /// Registers a new item type with the given attributes and replaces the document's tabular
        /// views by a single default view with a column for every attribute that is not hidden.
        /// </summary>
        /// <remarks>
        /// When an existing item type already bears the requested name, it is removed while no item
        /// uses it; otherwise a "(n)" suffix is appended to the new item type's name.
        /// </remarks>
        public static IStructuredDocumentItemType AddItemType(IStructuredDocument document, string typeName,
                                                              params IReadOnlyList<AttributeSpec> attributes)
        {
            StructuredDocumentConfig config = (StructuredDocumentConfig)document.Configuration;

            IStructuredDocumentItemType? clash = config.ItemTypes.FirstOrDefault(t => t.Name == typeName);
            if (clash != null)
            {
                // The clashing type is removed only when no item refers to it by reference;
                // removing a type still in use would orphan those items.
                if (document.Items.All(i => !ReferenceEquals(i.Type, clash)))
                {
                    config.RemoveItemType((StructuredDocumentItemType)clash);
                }
                else
                {
                    int suffix = 2;
                    // Suffixes start at 2 and grow until the name is free, e.g. with "Req (2)"
                    // taken, a second clash yields "Req (3)".
                    while (config.ItemTypes.Any(t => t.Name == $"{typeName} ({suffix})"))
                    {
                        suffix++;
                    }
                    typeName = $"{typeName} ({suffix})";
                }
            }

            StructuredDocumentItemType itemType = StructuredDocumentItemType.CreateNew(config, typeName, null);

            var definitions = new List<IAttributeDefinition>(attributes.Count);
            foreach (AttributeSpec spec in attributes)
            {
                IAttributeDefinition definition = CreateDefinition(config, spec);
                itemType.AddAttributeDefinition(definition);
                definitions.Add(definition);
            }

            // The type is registered only after all its definitions are attached, so it never
            // appears in the configuration without attributes.
            config.AddItemType(itemType);

            // replace all tabular views by a single default view
            foreach (IStructuredDocumentTabularViewNamedConfiguration existing in config.TabularViewConfigurations.ToList())
            {
                config.RemoveTabularViewConfiguration(existing);
            }

            IStructuredDocumentTabularViewNamedConfiguration view = config.CreateTabularViewConfiguration("Default", null);
            // The loop walks by index because definitions[i] is the definition created for
            // attributes[i]; both lists are filled in the same order.
            for (int i = 0; i < attributes.Count; i++)
            {
                AttributeSpec spec = attributes[i];
                if (spec.Hidden)
                {
                    continue;
                }
                // Hidden attributes still get a definition on the type but no column in the view.
                view.AddAttributeConfiguration(view.CreateAttributeConfiguration(spec.Name, ColumnWidth(spec), definitions[i].UniqueId));
            }
            view.IsDefault = true;
            config.AddTabularViewConfiguration(view);

            return itemType;
        }

        /// <summary>
        /// Adds further attributes to an item type (and a column to every tabular view); attributes
        /// whose name already exists on the type are skipped, so re-running stays idempotent.
        /// </summary>
        public static void AddAttributes(IStructuredDocument document, IStructuredDocumentItemType itemType,
                                         IReadOnlyList<AttributeSpec> attributes)
        {
            StructuredDocumentConfig config = (StructuredDocumentConfig)document.Configuration;

            var added = new List<(AttributeSpec Spec, IAttributeDefinition Definition)>();
            foreach (AttributeSpec spec in attributes)
            {
                // Matching is by name only, so a spec that shares an existing name but has a
                // different type or choices is silently ignored.
                if (itemType.GetAttributeDefinition(spec.Name) != null)
                {
                    continue;
                }

                IAttributeDefinition definition = CreateDefinition(config, spec);
                itemType.AddAttributeDefinition(definition);
                added.Add((spec, definition));
            }

            // The new columns go into every existing view, appended after that view's current
            // columns.
            foreach (IStructuredDocumentTabularViewNamedConfiguration view in config.TabularViewConfigurations)
            {
                foreach ((AttributeSpec spec, IAttributeDefinition definition) in added)
                {
                    if (spec.Hidden)
                    {
                        continue;
                    }
                    view.AddAttributeConfiguration(view.CreateAttributeConfiguration(spec.Name, ColumnWidth(spec), definition.UniqueId));
                }
            }
        }

        private static IAttributeDefinition CreateDefinition(StructuredDocumentConfig config, AttributeSpec spec)
        {
            OwnedAttributeDatatype datatype = OwnedAttributeDatatype.CreateDefault(spec.Type);

            if (spec.Type == EAttributeDataType.Selection)
            {
                var selectionConfig = (ISelectionAttributeDatatypeConfig)datatype.Config;
                selectionConfig.AllowEmpty = spec.AllowEmpty;
                // A null Choices list adds no choices, and the initial value then stays empty even
                // when AllowEmpty is false.
                foreach (string choice in spec.Choices ?? [])
                {
                    selectionConfig.AddChoice(selectionConfig.CreateChoice(choice, null));
                }
            }
            else if (spec.Type == EAttributeDataType.PlainText && spec.MaxLength is int maxLength)
            {
                ((IPlainTextAttributeDatatypeConfig)datatype.Config).MaxLength = maxLength;
            }
            else if (spec.Type == EAttributeDataType.Computed && spec.Expression != null)
            {
                ((IComputedAttributeDatatypeConfig)datatype.Config).Expression = spec.Expression;
            }

            IAttributeDefinition definition = config.CreateAttributeDefinition(spec.Name, datatype, null);

            if (definition is ISelectionAttributeDefinition selectionDefinition)
            {
                // The first choice becomes the initial value only when empty is not allowed. A
                // multi-select starts with a one-element selection, and a single select starts
                // with the bare choice.
                if (selectionDefinition.DatatypeConfig.AvailableChoices.Count > 0 && !spec.AllowEmpty)
                {
                    selectionDefinition.InitialValue = spec.MultiSelect ? new SelectionValue(datatype, true, new[] { selectionDefinition.DatatypeConfig.AvailableChoices.First() })
                                                                        : selectionDefinition.CreateValue(selectionDefinition.DatatypeConfig.AvailableChoices.First());
                }
                else
                {
                    selectionDefinition.InitialValue = selectionDefinition.CreateValue((ISelectionChoice)null);
                }
            }

            return definition;
        }

        private static double ColumnWidth(AttributeSpec spec)
        {
            return spec.Type switch
            {
                EAttributeDataType.PlainText when spec.MaxLength is int max => max switch { <= 64 => 110, <= 200 => 170,
                                                                                            <= 500 => 240, _ => 320 },
                EAttributeDataType.PlainText => 320,
                EAttributeDataType.Selection => 150,
                EAttributeDataType.DateTime => 150,
                EAttributeDataType.Boolean => 50,
                EAttributeDataType.Integer or EAttributeDataType.Real or EAttributeDataType.Computed => 70,
                _ => 160
            };
        }
    }
}
