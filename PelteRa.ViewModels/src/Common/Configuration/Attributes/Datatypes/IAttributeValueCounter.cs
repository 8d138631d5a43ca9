/*
 * Services keyed on an attribute definition: one counts its invalid values, the other backfills
 * automatic ids and reverts a backfill from its returned result.
 */
using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.Models.Components.StructuredDocuments;

namespace PelteRa.ViewModels.Common.Configuration.Attributes.Datatypes;

public interface IAttributeValueCounter
{
    int CountInvalidValues(IAttributeDefinition definition);
}

public interface IAutoIdBackfiller
{
    AutoIdBackfillResult BackfillAutoIds(IAttributeDefinition definition);

    void RevertAutoIdBackfill(AutoIdBackfillResult backfill);
}
