using Utilities.DotNet.UndoRedo;
using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.ViewModels.Common.Configuration.Attributes.Datatypes;

namespace PelteRa.ViewModels.Common.Configuration.Actions;

/// <summary>
/// An action that updates the <see cref="AutoIdConfiguration"/> of an attribute.
/// </summary>
internal sealed class UpdateAutoIdConfigurationAction : IUndoRedoAction
{
    private readonly IAttributeDefinition m_attributeDefinition;
    private readonly AutoIdConfiguration? m_oldConfiguration;
    private readonly AutoIdConfiguration? m_newConfiguration;

    /// <summary>
    /// An optional backfiller responsible for assigning numbers to values existing at the moment this
    /// action runs.
    /// </summary>
    private readonly IAutoIdBackfiller? m_backfiller;

    /// <summary>
    /// The result of the backfill. Kept so <see cref="Undo"/> can revert exactly what
    /// <see cref="Do"/> assigned. Null when no backfill ran or none could be done.
    /// </summary>
    private PelteRa.Models.Components.StructuredDocuments.AutoIdBackfillResult? m_backfill;

    /// <summary>
    /// The same description is used whether a configuration is set, changed or removed.
    /// </summary>
    public string Description => "Edit attribute automatic ID";
    
    /// <summary>
    /// Creates a new <see cref="UpdateAutoIdConfigurationAction"/> to update the <see cref="AutoIdConfiguration"/> of the given attribute, from <paramref name="oldConfiguration"/> to <paramref name="newConfiguration"/>.
    /// </summary>
    /// <param name="attributeDefinition">The attribute definition</param>
    /// <param name="oldConfiguration">The old auto ID configuration (is null if none was existing before)</param>
    /// <param name="newConfiguration">The new auto ID configuration (is null if the existing one should be removed)</param>
    /// <param name="backfiller">Optional backfiller that backfills the new AUTO_ID values to an aleady existing attribute on an element</param>
    public UpdateAutoIdConfigurationAction(IAttributeDefinition attributeDefinition, AutoIdConfiguration? oldConfiguration, AutoIdConfiguration? newConfiguration, IAutoIdBackfiller? backfiller = null)
    {
        m_attributeDefinition = attributeDefinition;
        m_oldConfiguration = oldConfiguration;
        m_newConfiguration = newConfiguration;
        m_backfiller = backfiller;
    }
    
    /// <see cref="IUndoRedoAction.Do()" />
    public void Do()
    {
        // The configuration is set before backfilling, so the backfiller sees the new
        // configuration on the definition.
        m_attributeDefinition.AutoId = m_newConfiguration;

        // Backfill only makes sense when a configuration was just set. Setting to
        // null (removing auto ID) has nothing to backfill.
        if (m_newConfiguration is not null && m_backfiller is not null)
            m_backfill = m_backfiller.BackfillAutoIds(m_attributeDefinition);
    }

    /// <see cref="IUndoRedoAction.Undo()" />
    public void Undo()
    {
        // Revert the backfill first, while the definition still carries the configuration.
        if (m_backfill is not null && m_backfiller is not null)
        {
            // Cleared after reverting so a later Undo without a backfilling Do reverts nothing
            // twice.
            m_backfiller.RevertAutoIdBackfill(m_backfill);
            m_backfill = null;
        }

        // Restored last, after the backfill is reverted, matching the reverse order of Do.
        m_attributeDefinition.AutoId = m_oldConfiguration;
    }
}
