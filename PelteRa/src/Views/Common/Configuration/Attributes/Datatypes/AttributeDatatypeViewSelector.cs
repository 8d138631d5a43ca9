/*
 * Chooses which view type a data template selector builds for an attribute datatype view model,
 * matching on its runtime type across plain text, integer, real, selection and computed datatypes.
 */
using System;

using PelteRa.ViewModels.Common.Configuration.Attributes.Datatypes;

using Utilities.DotNet.WPF.MVVM;

namespace PelteRa.Views.Common.Configuration.Attributes.Datatypes
{
    internal class AttributeDatatypeViewSelector : MvvmDataTemplateSelector
    {
        protected override Type? GetViewTypeForItem(object item)
        {
            // Any item that matches none of the arms, null included, yields null.
            return item switch
            {
                PlainTextAttributeDatatypeVM => typeof(PlainTextAttributeDatatypeView),
                IntegerAttributeDatatypeVM => typeof(IntegerAttributeDatatypeView),
                RealAttributeDatatypeVM => typeof(RealAttributeDatatypeView),
                SelectionAttributeDatatypeVM => typeof(SelectionAttributeDatatypeView),
                ComputedAttributeDatatypeVM => typeof(ComputedAttributeDatatypeView),
                _ => null,
            };
        }
    }
}
