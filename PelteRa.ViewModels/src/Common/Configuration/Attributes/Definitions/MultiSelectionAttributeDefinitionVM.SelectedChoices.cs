using PelteRa.Models.Common.Attributes.Datatypes;
using System.Collections.Generic;
using System.Linq;
using PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.AttributeValues;

namespace PelteRa.ViewModels.Common.Configuration.Attributes.Definitions
{
    public sealed partial class MultiSelectionAttributeDefinitionVM
    {
        #region Public data

        /// <summary>
        /// Choices selected in the initial value. Setting it rebuilds the model's initial value from
        /// the list and brings the option check boxes in line, so undo and redo show the restored
        /// selection.
        /// </summary>
        public partial IReadOnlyList<ISelectionChoice>? SelectedChoices
        {
            get => m_selectedChoices;
            set
            {
                if (Equals(m_selectedChoices, value))
                {
                    return;
                }

                m_selectedChoices = value;
                Model.InitialValue = Model.CreateValue(m_selectedChoices);

                foreach (SelectionChoiceOptionVM option in m_options)
                {
                    option.Refresh(m_selectedChoices.Contains(option.Choice));
                }

                OnPropertyChanged(nameof(SelectedChoices));
            }
        }

        #endregion // Public data
    }
}
