/*
 * Implements undoable add, remove and replace operations on the view configurations of a
 * StructuredDocumentTabularViewSetup. Add and Replace record the current default configuration
 * when the incoming one is marked default. Do clears that config's IsDefault flag, and Undo sets
 * it again. Remove records the index and default flag, so undo can reinsert the configuration at
 * the same place and restore its flag.
 */
using PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.Views;
using Utilities.DotNet.UndoRedo;

namespace PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.Actions
{
    internal class AddViewConfigurationAction : IUndoRedoAction
    {
        public string Description => "Add view configuration";

        public AddViewConfigurationAction(StructuredDocumentTabularViewSetup viewSetup, StructuredDocumentTabularViewConfigurationVM viewConfig)
        {
            m_viewSetup = viewSetup;
            m_newViewConfig = viewConfig;

            // m_oldDefaultViewConfig stays null when the new configuration is not default, so Do
            // and Undo then leave other flags untouched.
            if(viewConfig.IsDefault)
                m_oldDefaultViewConfig = viewSetup.DefaultViewConfiguration;
        }

        public void Do()
        {
            // The previous default is demoted before the new configuration is added.
            if (m_oldDefaultViewConfig != null)
                m_oldDefaultViewConfig.IsDefault = false;

            m_viewSetup.AddViewConfiguration(m_newViewConfig);
        }

        public void Undo()
        {
            // Undo runs Do's steps in reverse order: it removes the configuration first, then
            // restores the old default flag.
            m_viewSetup.RemoveViewConfiguration(m_newViewConfig);

            if (m_oldDefaultViewConfig != null)
                m_oldDefaultViewConfig.IsDefault = true;
        }

        private readonly StructuredDocumentTabularViewSetup m_viewSetup;
        private readonly StructuredDocumentTabularViewConfigurationVM m_newViewConfig;
        private readonly StructuredDocumentTabularViewConfigurationVM m_oldDefaultViewConfig;
    }

    internal class RemoveViewConfigurationAction : IUndoRedoAction
    {
        public string Description => "Delete view configuration";

        public RemoveViewConfigurationAction(StructuredDocumentTabularViewSetup viewSetup, StructuredDocumentTabularViewConfigurationVM viewConfig)
        {
            m_viewSetup = viewSetup;
            m_viewConfig = viewConfig;
            // The index is captured before any removal, so Undo can insert the configuration back
            // where it was.
            m_index = viewSetup.IndexOfViewConfiguration(viewConfig);
            m_wasDefault = viewConfig.IsDefault;
        }

        public void Do()
        {
            m_viewSetup.RemoveViewConfiguration(m_viewConfig);
        }

        public void Undo()
        {
            m_viewSetup.InsertViewConfiguration(m_index, m_viewConfig);
            // The flag is reasserted after reinsertion with the value captured at construction.
            m_viewConfig.IsDefault = m_wasDefault;
        }

        private readonly StructuredDocumentTabularViewSetup m_viewSetup;
        private readonly StructuredDocumentTabularViewConfigurationVM m_viewConfig;
        private readonly int m_index;
        private readonly bool m_wasDefault;
    }

    internal class ReplaceViewConfigurationAction : IUndoRedoAction
    {
        public string Description => "Overwrite view configuration";

        public ReplaceViewConfigurationAction(StructuredDocumentTabularViewSetup viewSetup, StructuredDocumentTabularViewConfigurationVM oldViewConfig, StructuredDocumentTabularViewConfigurationVM newViewConfig)
        {
            m_viewSetup = viewSetup;
            m_oldViewConfig = oldViewConfig;
            m_newViewConfig = newViewConfig;

            // The old default is recorded only when the new config is default and the one being
            // replaced is not. Example: if the old config was itself the default, removing it
            // already leaves no other default to demote.
            if(newViewConfig.IsDefault && !oldViewConfig.IsDefault)
                m_oldDefaultViewConfig = viewSetup.DefaultViewConfiguration;
        }

        public void Do()
        {
            if (m_oldDefaultViewConfig != null)
                m_oldDefaultViewConfig.IsDefault = false;

            // The old configuration is removed before the new one is added; Undo swaps them back
            // in reverse.
            m_viewSetup.RemoveViewConfiguration(m_oldViewConfig);
            m_viewSetup.AddViewConfiguration(m_newViewConfig);
        }

        public void Undo()
        {
            m_viewSetup.RemoveViewConfiguration(m_newViewConfig);
            m_viewSetup.AddViewConfiguration(m_oldViewConfig);

            // The previous default is restored only after the old configuration has been put back.
            if (m_oldDefaultViewConfig != null)
                m_oldDefaultViewConfig.IsDefault = true;
        }

        private readonly StructuredDocumentTabularViewSetup m_viewSetup;
        private readonly StructuredDocumentTabularViewConfigurationVM m_oldViewConfig;
        private readonly StructuredDocumentTabularViewConfigurationVM m_newViewConfig;
        private readonly StructuredDocumentTabularViewConfigurationVM m_oldDefaultViewConfig;
    }
}
