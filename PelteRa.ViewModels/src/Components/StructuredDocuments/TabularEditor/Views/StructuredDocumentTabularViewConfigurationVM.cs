/*
 * Wraps a named tabular-view configuration model for display. Name, description and the default
 * flag are forwarded straight to the model, so setting IsDefault changes the model itself.
 */
using PelteRa.Models.Components.StructuredDocuments.Views;
using PelteRa.ViewModels.Common.Configuration.Views;

namespace PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.Views
{
    public sealed class StructuredDocumentTabularViewConfigurationVM : IViewConfigurationVM
    {
        public string Name => Model.Name;

        public string Description => Model.Description;

        public bool IsDefault
        {
            get { return Model.IsDefault; }
            set { Model.IsDefault = value; }
        }

        /// <summary>
        /// Only a model of type UserViewConfiguration counts as private, and UserView is null for
        /// any other model type.
        /// </summary>
        public bool IsPrivate => Model is UserViewConfiguration;

        internal UserViewConfiguration UserView => Model as UserViewConfiguration;

        internal IStructuredDocumentTabularViewNamedConfiguration Model { get; }

        internal StructuredDocumentTabularViewConfigurationVM(IStructuredDocumentTabularViewNamedConfiguration model)
        {
            Model = model;
        }
    }
}
