/*
 * Abstract view-model for project tree nodes that hold other items. It mirrors the model
 * container's children as child view-models, both at construction and later through
 * RefreshChildren. It also provides commands to add folders and structured documents, restore
 * excluded items and export the whole subtree. New items are created in the model first and then
 * registered with the undo/redo manager, while moves are registered and performed in one step.
 * Drag-and-drop and MoveInto share the same acceptance rule in AcceptsDrop. Both export handlers
 * gather their input through CollectStructuredDocuments, which walks the model subtree rather than
 * the view-model tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using GongSolutions.Wpf.DragDrop;
using PelteRa.Models.Common.Documents;
using PelteRa.Services.Projects;
using PelteRa.ViewModels.ToolPanes.Documents;
using PelteRa.ViewModels.ToolPanes.Projects.Actions;
using PelteRa.ViewModels.Utils;
using Utilities.DotNet.Collections;
using Utilities.DotNet.UndoRedo;
using Utilities.DotNet.WPF.Commands;
using PelteRa.Models.Projects;
using Utilities.DotNet.Services;
using PelteRa.Models.Components.StructuredDocuments.Templates;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Components.StructuredDocuments.Items;
using PelteRa.ViewModels.Export;
using PelteRa.ViewModels.Services.Documents;
using PelteRa.Export.Excel.StructuredDocuments;
using PelteRa.ViewModels.Services.Governance;

namespace PelteRa.ViewModels.ToolPanes.Projects
{
    public abstract class ProjectItemContainerVM : ProjectItemVM
    {
        #region Private data

        /// <summary>
        /// Base names passed to SuggestNewItemName, which asks NameHelper for a name not already
        /// used by a sibling.
        /// </summary>
        private const string DEFAULT_FOLDER_NAME = "New Folder";
        private const string DEFAULT_DOCUMENT_NAME = "New Document";

        /// <summary>
        /// Backing field for AddStructuredDocumentFromTemplateCommand, assigned once in the
        /// constructor.
        /// </summary>
        private ICommand mAddStructuredDocumentFromTemplateCommand;

        #endregion


        #region ProjectItemVM overrides

        /// <summary>
        /// Whether this container can be exported as a ReqIF archive — the export aggregates
        /// the structured documents of the whole subtree. Gated by the
        /// <strong>ReqIF Interop</strong> license feature.
        /// </summary>
        public override bool CanExportReqIf
        {
            get
            {
                return Workspace.FeatureManager.IsReqIfInteropEnabled;
            }
        }

        /// <summary>
        /// Whether this container can be exported as an Excel workbook — the export aggregates the
        /// structured documents of the whole subtree. Gated by the <strong>Structured Document Editing
        /// </strong> license feature.
        /// </summary>
        public override bool CanExportAsExcel
        {
            get
            {
                return Workspace.FeatureManager.IsStructuredDocumentEditingEnabled;
            }
        }
        #endregion


        #region Commands

        /// <summary>
        /// Command to insert a structured document based on a project template in this container.
        /// </summary>
        public ICommand AddStructuredDocumentFromTemplateCommand
        {
            get
            {
                return mAddStructuredDocumentFromTemplateCommand;
            }
            protected set
            {
                // Assigning the same command again raises no PropertyChanged, so bindings are not
                // refreshed for nothing.
                if (Equals(mAddStructuredDocumentFromTemplateCommand, value))
                    return;
                mAddStructuredDocumentFromTemplateCommand = value;
                OnPropertyChanged("AddStructuredDocumentFromTemplateCommand");
            }
        }

        #endregion


        #region Available structured document templates

        /// <summary>
        /// Structured document templates that can be added under this container, resolved from the
        /// configured template sources.
        /// </summary>
        public IReadOnlyList<IStructuredDocumentTemplate> AvailableStructuredDocumentTemplates
        {
            get
            {
                // The list is resolved again on every get and not cached. With no current project,
                // bindings receive an empty list and the resolver is never called.
                var currentProject = Workspace.CurrentProject;
                return (currentProject == null) ? Array.Empty<IStructuredDocumentTemplate>()
                    : ServiceProvider.GetGlobalService<IStructuredDocumentTemplateResolver>().ResolveTemplates(currentProject);
            }
        }

        #endregion


        #region Export ReqIF and Excel

        /// <summary>
        /// Gathers every structured document openable through this container's subtree, in
        /// listing order, together with the number of documents that failed to load.
        /// </summary>
        internal static (IReadOnlyList<IStructuredDocument> Documents, int Skipped) CollectStructuredDocuments(IProjectItemContainer container)
        {
            // Collect is a local function that captures documents and skipped, so every recursive
            // call adds to the same list and count.
            var documents = new List<IStructuredDocument>();
            var skipped = 0;
            void Collect(IProjectItemContainer current)
            {
                foreach (var item in current.Items)
                {
                    // Only structured-document files are counted. Other files are neither
                    // collected nor reported as skipped.
                    if ((item is IFile file)
                            && (file.FileType == IFile.EFileType.StructuredDocument))
                    {
                        // A document is collected only if it is openable and loads as an
                        // IStructuredDocument. For example, a folder with openable A, unloadable B
                        // and subfolder C holding openable D yields documents [A, D] with skipped
                        // 1.
                        if (file.IsDocumentOpenable
                                && (file.Document is IStructuredDocument document))
                            documents.Add(document);
                        else
                            ++skipped;
                    }
                    // Containers are entered as soon as they are met, so the result is depth-first
                    // in each container's Items order.
                    if (item is IProjectItemContainer subContainer)
                        Collect(subContainer);
                }
            }
            Collect(container);
            return (documents, skipped);
        }


        private void OnExportReqIf()
        {
            var (documents, skipped) = CollectStructuredDocuments(ModelItem);

            // If every structured document failed to load, only this message is shown, not the
            // skipped warning below.
            if (documents.Count == 0)
            {
                MessageBox.Show($"'{ModelItem.Name}' contains no structured documents to export.",
                    "Export ReqIF", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The warning is informational: after it is closed, the export goes on with the
            // documents that did load.
            if (skipped > 0)
            {
                MessageBox.Show($"{skipped} structured document(s) under '{ModelItem.Name}' cannot be loaded and will be left out of the export.",
                    "Export ReqIF", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // The container name serves both as the suggested file name and as the container name
            // passed to the export.
            Workspace.ExportDocumentsAsReqIf(documents, defaultFileName: ModelItem.Name, containerName: ModelItem.Name);
        }


        private void OnExportAsExcel()
        {
            var (documents, skipped) = CollectStructuredDocuments(ModelItem);

            if (documents.Count == 0)
            {
                MessageBox.Show($"'{ModelItem.Name}' contains no structured documents to export.",
                    "Export as Excel", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (skipped > 0)
            {
                MessageBox.Show($"{skipped} structured document(s) under '{ModelItem.Name}' cannot be loaded and will be left out of the export.",
                    "Export as Excel", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // Pick, for each document, the view to export.
            var rows = documents.Select(document =>
            {
                // Rows are labelled with the file name minus its extension, and the user can edit
                // this label in the dialog.
                var documentName = Path.GetFileNameWithoutExtension(document.File.Name);
                // "Not exported" is always the first choice. It is also the preselected view
                // whenever DefaultViewName returns null for a document.
                var viewNames = new List<string> { "Not exported" };
                viewNames.AddRange(ExcelExportColumns.ViewNames(document));
                return new ExcelExportDocumentRow(documentName, viewNames,
                    ExcelExportColumns.DefaultViewName(document) ?? "Not exported");
            }).ToList();
            var exportDialog = ServiceProvider.GetGlobalService<IExcelExportDialogCreator>().CreateDialog(rows);
            if (exportDialog.ShowDialog() != true)
                return;

            var configurations = new List<StructuredDocumentExportConfiguration>();
            // Rows are read by index, which relies on the dialog keeping the rows in the same
            // order and count as documents.
            for (var index = 0; index < documents.Count; ++index)
            {
                var row = exportDialog.Rows[index];
                if (row.IsExported)
                    configurations.Add(new StructuredDocumentExportConfiguration(
                        documents[index], ExcelExportColumns.ForView(documents[index], row.SelectedViewName), row.DocumentName, null));
            }
            // Returns before the save dialog if the user cleared every row, so no empty workbook
            // is written.
            if (configurations.Count == 0)
            {
                MessageBox.Show("No document was selected for export.",
                    "Export as Excel", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // AddExtension appends .xlsx when the user types a name without it, and
            // OverwritePrompt asks before replacing an existing file.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Excel files (*.xlsx)|*.xlsx",
                Title = "Export as Excel",
                OverwritePrompt = true,
                FileName = ModelItem.Name,
                AddExtension = true
            };
            if (dialog.ShowDialog() != true)
                return;

            // The status text is set before the wait cursor so the user sees what is running
            // during a long export.
            Workspace.SetStatusInfo($"Exporting {configurations.Count} document(s) to Excel…");
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // The exception is reported in the status bar and a message box and is not
                // rethrown, so the command ends normally.
                StructuredDocumentExcelExport.SaveAs(dialog.FileName, configurations);
                Workspace.SetStatusInfo($"Exported {configurations.Count} document(s) to '{Path.GetFileName(dialog.FileName)}'.");
            }
            catch (Exception exception)
            {
                Workspace.SetStatusInfo("Excel export failed.");
                MessageBox.Show("An error occurred while exporting as Excel:\n" + exception.Message,
                    "Export as Excel", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Clearing the override in finally restores the normal cursor whether the export
                // succeeded or failed.
                Mouse.OverrideCursor = null;
            }
        }

        #endregion


        #region Drag'n drop handlers

        public override void DragOver(IDropInfo dropInfo)
        {
            // Starting from None means any data that is not an accepted ProjectItemVM shows the
            // no-drop cursor.
            dropInfo.Effects = DragDropEffects.None;
            if (dropInfo.Data is ProjectItemVM sourceItem && AcceptsDrop(sourceItem))
                dropInfo.Effects = DragDropEffects.Move;
        }

        public override void Drop(IDropInfo dropInfo)
        {
            // Drop checks AcceptsDrop again itself and does not rely on the effect that DragOver
            // set.
            if (dropInfo.Data is ProjectItemVM sourceItem && AcceptsDrop(sourceItem))
                MoveInto(sourceItem);
        }

        #endregion


        /// <summary>
        /// Child view-models are built from the model's items before the commands are assigned, so
        /// the tree is complete once construction returns.
        /// </summary>
        protected ProjectItemContainerVM(IProjectItemContainer modelItem,
            ProjectItemContainerVM container,
            WorkspaceVM workspace,
            IUndoRedoActionManager actionManager,
            bool renameOnLoad)
            : base(modelItem, container, workspace, actionManager, renameOnLoad)
        {
            // Existing children pass renameOnLoad false, whereas items created through the add
            // commands pass true.
            foreach (var item in modelItem.Items)
                Create(item, this, workspace, actionManager);

            AddFolderCommand = new DelegateCommand(OnAddFolder);
            AddStructuredDocumentCommand = new DelegateCommand(OnAddStructuredDocument);
            AddStructuredDocumentFromTemplateCommand = new DelegateCommand<IStructuredDocumentTemplate>(OnAddStructuredDocumentFromTemplate);
            RestoreExcludedItemsCommand = new DelegateCommand(OnRestoreExcludedItems);

            ExportReqIfCommand = new DelegateCommand(OnExportReqIf);
            ExportAsExcelCommand = new DelegateCommand(OnExportAsExcel);
        }

        /// <summary>
        /// Hides the base ModelItem with a typed view. The cast holds because the constructor only
        /// accepts an IProjectItemContainer.
        /// </summary>
        private IProjectItemContainer ModelItem => (IProjectItemContainer) base.ModelItem;

        /// <summary>
        /// Adds corresponding view-models for new children in the model item.
        /// (in case they were created by an undone action)
        /// </summary>
        internal void RefreshChildren()
        {
            // Each model item is matched to a child view-model by reference, which is a linear
            // scan per item. View-models whose model items are gone are left in place.
            var addedItems = false;
            foreach (var item in ModelItem.Items)
            {
                var itemFound = false;
                foreach (var childItem in Items)
                {
                    if (childItem.ModelItem == item)
                    {
                        itemFound = true;
                        break;
                    }
                }
                if (!itemFound)
                {
                    Create(item, this, Workspace, ActionManager);
                    addedItems = true;
                }
            }
            // RefreshItemsView runs only when something was added, which avoids needless view
            // refreshes.
            if (addedItems)
                RefreshItemsView();
        }

        /// <summary>
        /// Searches this node and then its subtree depth-first, comparing model containers by
        /// reference. Returns null if no node matches.
        /// </summary>
        internal ProjectItemContainerVM FindContainer(IProjectItemContainer model)
        {
            if (ModelItem == model)
                return this;

            foreach (var child in Items)
                if (child is ProjectItemContainerVM childContainerVM)
                {
                    var container = childContainerVM.FindContainer(model);
                    if (container != null)
                        return container;
                }

            return null;
        }

        #region Event handlers

        private void OnRestoreExcludedItems()
        {
            // Clears the exclusions recorded under the project's container path for this node's
            // key. Re-including the items then puts them back in the listing.
            ProjectExclusions.ClearUnder(Workspace.CurrentProject?.ContainerFullPath, ExclusionKey);
            IncludeInListingRecursive();
        }

        private void OnAddFolder()
        {
            try
            {
                // The folder already exists in the model when the action is recorded, so Register
                // is used here, not RegisterAndDo as in MoveInto.
                var folderName = SuggestNewItemName(DEFAULT_FOLDER_NAME);
                var newFolder = FolderVM.Create(ModelItem.CreateFolder(folderName), this, Workspace, ActionManager, true);
                ActionManager.Register(new AddProjectItemAction(newFolder, "Folder"));
                // The container is expanded so the new item, which starts in rename mode, is
                // visible.
                IsExpanded = true;
            }
            catch (Exception exception)
            {
                MessageBox.Show("Error:\n" + exception.Message, "Error creating folder", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnAddStructuredDocument() => AddStructuredDocument(null);

        private void OnAddStructuredDocumentFromTemplate(IStructuredDocumentTemplate template)
        {
            // A null command parameter is ignored, so it never falls through to creating a blank
            // document.
            if (template != null)
                AddStructuredDocument(template);
        }

        private void AddStructuredDocument(IStructuredDocumentTemplate template)
        {
            try
            {
                // The template's name is the base name when a template is given. It is made unique
                // among siblings in the same way as the default name.
                var documentName = SuggestNewItemName(template?.Name ?? DEFAULT_DOCUMENT_NAME);
                var modelDocument = template != null ?
                    ModelItem.CreateFileFromTemplate(documentName, template) :
                    ModelItem.CreateFile(documentName, IFile.EFileType.StructuredDocument);
                var newDocument = FileVM.Create(modelDocument, this, Workspace, ActionManager, true);
				ActionManager.Register(new AddProjectItemAction(newDocument, "Structured Document"));
                IsExpanded = true;
            }
            catch (Exception exception)
            {
                MessageBox.Show("Error:\n" + exception.Message, "Error creating document", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private string SuggestNewItemName(string baseName)
        {
            // File names are compared without their extension and folder names in full. A file
            // "Plan.x" therefore blocks the base name "Plan".
            var itemNames = this.Items.Select(item => (item.Type == EType.Folder) ? item.Name : Path.GetFileNameWithoutExtension(item.Name));
            return NameHelper.SuggestUniqueName(baseName, itemNames);
        }
        #endregion


        internal void MoveInto(ProjectItemVM sourceItem)
        {
            try
            {
                // A plain move is the default action. It is replaced by a rename-and-move only
                // when the name collides.
                IUndoRedoAction action = new MoveProjectItemAction(sourceItem, this);
                var targetName = sourceItem.Name;

                if (ModelItem.ContainsItemNamed(sourceItem.Name))
                {
                    var newName = AskNameForConflictingMove(sourceItem);
                    if (newName == null)
                        return;     // The user canceled the action

                    action = new RenameAndMoveProjectItemAction(sourceItem, newName, this);
                    targetName = newName;
                }

                // Path.Combine may produce backslashes, which are replaced with forward slashes.
                // For example, "Specs" and "Plan.x" become "Specs/Plan.x".
                var targetProjectRelativePath = Path.Combine(ModelItem.ContainerProjectRelativePath, targetName).Replace('\\', '/');

                // Confirm first when the move would take the item out of a governed folder.
                if (!ScopeDeparture.ConfirmMove(sourceItem, targetProjectRelativePath))
                    return;     // The user canceled the move

                // RegisterAndDo performs the move and records it for undo in one step. A cancel in
                // either dialog above returns before anything changes.
                ActionManager.RegisterAndDo(action);
            }
            catch (Exception exception)
            {
                MessageBox.Show("Error:\n" + exception.Message, "Error moving item", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private string AskNameForConflictingMove(ProjectItemVM sourceItem)
        {
            var itemName = sourceItem.Name;
            // Only files keep an extension apart. For folders the extension is empty, so baseName
            // is the whole name.
            var itemExtension = (sourceItem.ModelItem is IFile) ? Path.GetExtension(itemName) : string.Empty;
            var baseName = itemName[..^itemExtension.Length];

            // Proposed names keep the source's own extension, so the pre-filled name is the
            // first one that cannot conflict.
            var siblingItemNames = ModelItem.Items.Select(i => i.Name)
                .Where(n => n.EndsWith(itemExtension, StringComparison.OrdinalIgnoreCase))
                .Select(n => n[..^itemExtension.Length]);
            var exampleName = NameHelper.SuggestUniqueName(baseName, siblingItemNames) + itemExtension;
            // If the suggestion still names an existing item, a new suggestion is derived from the
            // candidate itself until no item with that name exists.
            while (ModelItem.ContainsItemNamed(exampleName))
                exampleName = NameHelper.SuggestUniqueName(exampleName[..^itemExtension.Length], new[] { exampleName[..^itemExtension.Length] }) + itemExtension;

            // The validation callback rejects any candidate already used in this container. Name
            // here is this container's display name.
            var dialog = ServiceProvider.GetGlobalService<IMoveConflictDialogCreator>().CreateDialog(itemName, Name, exampleName, candidate => !ModelItem.ContainsItemNamed(candidate));

            if (dialog.ShowDialog() != true)
                return null;

            return dialog.NewName;
        }

        internal bool AcceptsMove(ProjectItemVM sourceItem)
        {
            // Exposes the same rule used for drag-and-drop, so other callers can check a move
            // before calling MoveInto.
            return AcceptsDrop(sourceItem);
        }

        internal ProjectItemVM CopyDocumentInto(string sourcePath, string actionDescription)
        {
            try
            {
                // The copy is written to disk first. The model then rescans the filesystem, and
                // RefreshChildren creates the view-model for the new file.
                var targetPath = StrDocCopy.SuggestCopyPath(sourcePath, ModelItem.ContainerFullPath);
                StrDocCopy.DuplicateFile(sourcePath, targetPath);

                ModelItem.RefreshFromFilesystem();
                RefreshChildren();

                var targetName = Path.GetFileName(targetPath);
                // The new item is found by a case-insensitive name match. If it is not found,
                // nothing is registered and null is returned.
                var addedDocument = Items.FirstOrDefault(item => string.Equals(item.Name, targetName, StringComparison.OrdinalIgnoreCase));
                if (addedDocument == null)
                    return null;

                // The file already exists when the action is recorded, so Register is used, as in
                // the add commands.
                ActionManager.Register(new AddProjectItemAction(addedDocument, actionDescription));
                IsExpanded = true;
                addedDocument.IsSelected = true;
                return addedDocument;
            }
            catch (Exception exception)
            {
                MessageBox.Show("Error:\n" + exception.Message, "Error copying document", MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }
        }

        internal override IEnumerable<IDocument> OpenableDocuments
        {
            get
            {
                // Yields lazily, in Items order, each child's documents in turn, so the whole
                // subtree is covered.
                foreach (var childVM in Items)
                    foreach (var document in childVM.OpenableDocuments)
                        yield return document;
            }
        }

        #region Helpers
        /// <summary>
        /// Only folders and files are supported. Any other item type throws NotSupportedException,
        /// which in the constructor stops the whole view-model from being built.
        /// </summary>
        private static void Create(IProjectItem modelItem, ProjectItemContainerVM container, WorkspaceVM workspace, IUndoRedoActionManager actionManager)
        {
            switch (modelItem)
            {
                case IFolder folder:
                    FolderVM.Create(folder, container, workspace, actionManager, false);
                    break;

                case IFile file:
                    FileVM.Create(file, container, workspace, actionManager, false);
                    break;

                default:
                    throw new NotSupportedException("Unsupported project item type: " + modelItem.GetType().FullName);
            }
        }

        private bool AcceptsDrop(ProjectItemVM source)
        {
            // Dropping an item onto its current parent is rejected, because it would be a move to
            // the same place.
            if (Items.Contains(source))
                return false;

            // A container cannot be moved into one of its own descendants, which would cut that
            // branch off from the tree.
            if (source.ModelItem is IProjectItemContainer sourceModelContainer && ModelItem.IsDescendantOf(sourceModelContainer))
                return false;

            return true;
        }
        #endregion
    }
}
