/*
 * Edits a multi-selection attribute's initial value as a list of checkable options. The
 * constructor copies the model's selected choices and builds one option per available choice, with
 * its starting checked state and the Toggle callback. It then ties an undo action generator to
 * SelectedChoices.
 */
using PelteRa.Actions.Generic;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.ViewModels.Common.Errors;
using System.Collections.Generic;
using System.Linq;
using Utilities.DotNet.UndoRedo.Generators;
using PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.AttributeValues;

namespace PelteRa.ViewModels.Common.Configuration.Attributes.Definitions
{
    public sealed partial class MultiSelectionAttributeDefinitionVM : SelectionAttributeDefinitionVMBase, IUndoRedoManagedObject
    {
        #region Public data

        public IReadOnlyList<SelectionChoiceOptionVM> ChoiceOptions => m_options;

        public partial IReadOnlyList<ISelectionChoice>? SelectedChoices { get; set; }

        /// <summary>
        /// Undo and redo set SelectedChoices whatever the property name, and then focus the initial
        /// value field.
        /// </summary>
        object IUndoRedoManagedObject.this[string propertyName]
        {
            get => SelectedChoices;
            set
            {
                SelectedChoices = (IReadOnlyList<ISelectionChoice>?)value;
                BringInitialValueIntoView();
            }
        }

        #endregion // Public data

        #region Internal methods

        internal MultiSelectionAttributeDefinitionVM(IAttributeDefinition model)
            : base(model)
        {
            // A copied list is kept, separate from the model's own list of selected choices.
            m_selectedChoices = Model.InitialValue.SelectedChoices.ToList();
            // Options follow the order of AvailableChoices.
            m_options = AvailableChoices.Select(c => new SelectionChoiceOptionVM(c, m_selectedChoices.Contains(c), Toggle))
                                        .ToList();

            m_actionGenerator = new(this, nameof(SelectedChoices), _ => $"Edit attribute '{Model.Name}' initial value");

            UpdateInitialValueValidation();
        }

        #endregion // Internal methods

        #region Private methods

        private protected override void SetInitialValueError(DocumentErrorInfo? errorInfo)
        {
            ErrorManager.SetError(nameof(SelectedChoices), errorInfo);
        }

        #endregion // Private methods

        #region Protected

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_actionGenerator?.Dispose();
            }

            base.Dispose(disposing);
        }

        private readonly ManagedObjectActionGenerator m_actionGenerator;

        #endregion // Protected

        #region Private data

        private readonly List<SelectionChoiceOptionVM> m_options;
        private IReadOnlyList<ISelectionChoice>? m_selectedChoices;

        #endregion // Private data

        #region Private methods

        /// <summary>
        /// Rebuilds the whole selection in AvailableChoices order: the toggled choice takes the new
        /// flag, and every other choice keeps its current membership. For example, with A, B, C
        /// available and B selected, turning C on gives [B, C], while turning B off gives an empty
        /// list.
        /// </summary>
        private void Toggle(ISelectionChoice choice, bool selected)
        {
            SelectedChoices = AvailableChoices.Where(c => c == choice ? selected : m_selectedChoices.Contains(c)).ToList();
        }

        #endregion // Private methods
    }
}
