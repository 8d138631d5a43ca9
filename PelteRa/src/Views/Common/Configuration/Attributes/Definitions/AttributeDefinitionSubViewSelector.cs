/*
 * Maps each attribute definition view model to the sub-view type shown for it by matching its
 * runtime type, across nine kinds: plain text, rich text, integer, real, single selection, multi
 * selection, boolean, date-time and computed. A data template selector base class turns the
 * returned type into the displayed view.
 */
using System;

using PelteRa.ViewModels.Common.Configuration.Attributes.Definitions;
using Utilities.DotNet.WPF.MVVM;

namespace PelteRa.Views.Common.Configuration.Attributes.Definitions
{
    public class AttributeDefinitionSubViewSelector : MvvmDataTemplateSelector
    {
        protected override Type? GetViewTypeForItem(object item)
        {
            // Arms are tested top to bottom; an item matching none of them, null included, yields
            // null, so a new definition view model needs its own arm here to get a sub-view.
            return item switch
            {
                PlainTextAttributeDefinitionVM => typeof(PlainTextAttributeDefinitionSubView),
                RichTextAttributeDefinitionVM => typeof(RichTextAttributeDefinitionSubView),
                IntegerAttributeDefinitionVM => typeof(IntegerAttributeDefinitionSubView),
                RealAttributeDefinitionVM => typeof(RealAttributeDefinitionSubView),
                SingleSelectionAttributeDefinitionVM => typeof(SingleSelectionAttributeDefinitionSubView),
                MultiSelectionAttributeDefinitionVM => typeof(MultiSelectionAttributeDefinitionSubView),
                BooleanAttributeDefinitionVM => typeof(BooleanAttributeDefinitionSubView),
                DateTimeAttributeDefinitionVM => typeof(DateTimeAttributeDefinitionSubView),
                ComputedAttributeDefinitionVM => typeof(ComputedAttributeDefinitionSubView),
                _ => null,
            };
        }
    }
}
