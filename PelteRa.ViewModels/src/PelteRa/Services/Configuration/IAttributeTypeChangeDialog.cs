/*
 * The creator takes the attribute name, its current type and a planner that maps a target type to
 * a conversion plan, and the dialog exposes the selected plan after ShowDialog.
 */
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Components.StructuredDocuments;

namespace PelteRa.Services.Configuration;

public interface IAttributeTypeChangeDialogCreator
{
    IAttributeTypeChangeDialog CreateDialog(
        string attributeName,
        EAttributeDataType currentType,
        Func<EAttributeDataType, AttributeConversionPlan> planner);
}

public interface IAttributeTypeChangeDialog
{
    AttributeConversionPlan SelectedPlan { get; }

    bool? ShowDialog();
}
