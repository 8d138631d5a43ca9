using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

using I18N.DotNet;

using PelteRa.Models.Common.Documents;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Projects;
using PelteRa.ViewModels.Services.Documents;
using PelteRa.ViewModels.Services.Intelligence;

using Utilities.DotNet.Services;
using Utilities.DotNet.UndoRedo;
using Utilities.DotNet.WPF.Commands;

namespace PelteRa.ViewModels.ToolPanes.Projects
  {
  /// <summary>Backing interface class for the MVVM pattern.</summary>
  /// <remarks>
  /// Defines the methods and properties that a view model class must implement to wrap/proxy (expose)
  /// a model file object (<see cref="IFile"/>) to the view/GUI on behalf of the view model.
  /// Each method/property is supposed to encapsulate or bridge properties of the underlying model
  /// instance to the corresponding view/GUI concept - in particular but not limited to commands
  /// exposed for <a href="https://learn.microsoft.com/en-us/dotnet/desktop/wpf/data/data-binding-overview">data binding</a> purposes.
  /// The view model's job includes preparing the underlying model data for customized use in the view/GUI.
  /// The business logic - if any - must not be implemented by this class but in the corresponding model class.
  /// </remarks>
  public sealed class FileVM : ProjectItemVM
    {
    /// <summary>Gets the type of project item hold by the view model element.</summary>
    public override ProjectItemVM.EType Type
      {
      get
        {
        switch ( this.ModelItem.FileType )
          {
          case IFile.EFileType.StructuredDocument:
            return ProjectItemVM.EType.StructuredDocument;
          default:
            return ProjectItemVM.EType.Unknown;
          }
        }
      }

    /// <summary>"group  an integer value for item sort sequence within parent container.</summary>
    /// <remarks>
    /// Should be trivial to implement: have your view model base class
    /// return its 'native' group type (e.g. int hard-coded value 2).
    /// </remarks>
    public override Int32 Group
      {
      // Files sort after folders, which use group 0.
      get { return GROUP_FILE; }
      }

    /// <summary>Gets the flavor of the Export ReqIF command for the GUI - enabled or disabled.</summary>
    public override Boolean CanExportReqIf
      {
      get
        {
        // Both the file type and the ReqIF feature flag must allow it; the command itself also
        // requires the document to be openable.
        return this.ModelItem.FileType == IFile.EFileType.StructuredDocument
           && this.Workspace.FeatureManager.IsReqIfInteropEnabled;
        }
      }

    /// <summary>Gets the flavor of the Repair-Document command for the GUI - enabled or disabled.</summary>
    public override Boolean CanRepairDocument
      {
      get { return this.ModelItem.FileType == IFile.EFileType.StructuredDocument; }
      }

    /// <summary>Gets the flavor of the Project->Fit Requirements command for the GUI — enabled for saved .sfit result bundles.</summary>
    public override Boolean CanProjectFitResults
      {
      get { return String.Equals(this.ModelItem.Extension, ".sfit", StringComparison.OrdinalIgnoreCase); }
      }

    internal override IEnumerable<IDocument> OpenableDocuments
      {
      get
        {
        // Yields nothing for a file that cannot be opened or has no loaded document, so bulk-open
        // callers skip it.
        if ( this.ModelItem.IsDocumentOpenable && this.ModelItem.Document != null )
          yield return this.ModelItem.Document;
        }
      }

    /// <summary>Factory method to instantiate the view model class for a file item.</summary>
    /// <returns>An instance of the corresponding view model class, fully initialized and ready for use in the GUI.</returns>
    internal static FileVM Create( IFile modelItem, ProjectItemContainerVM container, WorkspaceVM workspace, IUndoRedoActionManager actionManager, Boolean renameOnLoad )
      {
      return new FileVM( modelItem, container, workspace, actionManager, renameOnLoad );
      }

    private void OnProjectFitResults()
      {
      this.Workspace.ProjectFitResultsAsync(this.ModelItem.FullPath, this.ModelItem.Container);
      }

    private void OnExportReqIf()
      {
      if (this.ModelItem.Document is not IStructuredDocument structuredDocument)
        return;

      // The file name without its extension serves as both arguments, so a file named "Spec.sdoc"
      // exports with "Spec" for each.
      String baseName = Path.GetFileNameWithoutExtension(this.ModelItem.Name);

      this.Workspace.ExportDocumentsAsReqIf(new[] { structuredDocument }, baseName, baseName);
      }

    /// <summary>
    /// Closing stops being reported as complete if the user keeps this file's document open; the
    /// base check runs only when this file closed successfully.
    /// </summary>
    protected override Boolean TryCloseDocuments()
      {
      Boolean allDocumentsClosed = true;

      if (this.ModelItem.IsDocumentOpenable)
        {
        if (!this.Workspace.TryCloseDocument(this.ModelItem.Document))
          allDocumentsClosed = false;
        }

      return allDocumentsClosed && base.TryCloseDocuments();
      }

    /// <summary>
    /// A rename that keeps the extension (compared case-insensitively), or a file with no
    /// extension, passes unchanged. Otherwise Yes accepts the new extension, No keeps the new base
    /// name with the old extension restored, and Cancel returns null.
    /// </summary>
    protected override String CoerceNameChange( String name )
      {
      String oldExtension = Path.GetExtension(this.ModelItem.Name);
      String newExtension = Path.GetExtension(name);

      if (String.IsNullOrEmpty(oldExtension) || String.Equals(oldExtension, newExtension, StringComparison.OrdinalIgnoreCase))
        return name;

      return MessageBox.Show(GlobalLocalizer.Localize("If you change a file name extension, the file may become unusable.\n\nAre you sure you want to change it?"), GlobalLocalizer.Localize("File Rename"), MessageBoxButton.YesNoCancel, MessageBoxImage.Warning) switch
        {
        MessageBoxResult.Yes => name,
        MessageBoxResult.No => Path.ChangeExtension(name, oldExtension),
        _ => null,
        };
      }

    private IFile ModelItem
      {
      get { return (IFile)base.ModelItem; }
      }

    /// <summary>Default constructor (hidden, to be called via factory).</summary>
    private FileVM( IFile modelItem, ProjectItemContainerVM container, WorkspaceVM workspace, IUndoRedoActionManager actionManager, Boolean renameOnLoad )
      : base(modelItem, container, workspace, actionManager, renameOnLoad)
      {
      // Only structured documents get export, repair, duplicate and template commands; other files
      // get the fit-results command only when the extension is .sfit. Commands that are not
      // created here are left as the base class provides them.
      this.OpenCommand = new DelegateCommand(this.OnOpen, this.CanOpen);

      if (modelItem.FileType == IFile.EFileType.StructuredDocument)
        {
        this.ExportReqIfCommand = new DelegateCommand(this.OnExportReqIf, () => this.ModelItem.IsDocumentOpenable);
        this.RepairDocumentCommand = new DelegateCommand(this.OpenRepairTool);
        this.DuplicateCommand = new DelegateCommand(this.OnDuplicate, () => this.ModelItem.IsDocumentOpenable && this.Workspace.FeatureManager.IsStructuredDocumentEditingEnabled);
        this.SaveAsTemplateCommand = new DelegateCommand(this.OnSaveAsTemplate, () => this.ModelItem.IsDocumentOpenable && this.Workspace.FeatureManager.IsStructuredDocumentEditingEnabled);
        }
      else if (this.CanProjectFitResults)
        this.ProjectFitResultsCommand = new DelegateCommand(this.OnProjectFitResults);
      }

    private void OnSaveAsTemplate()
      {
      if (this.ModelItem.Document is not IStructuredDocument structuredDocument)
        return;

      IProject project = this.Workspace.CurrentProject;
      if (project == null)
        return;

      // Existing template names are passed to the dialog so it can flag a name that is already
      // taken.
      List<String> existingNames = ServiceProvider.GetGlobalService<PelteRa.Models.Components.StructuredDocuments.Templates.IStructuredDocumentTemplateResolver>().ResolveTemplates(project).Select(t => t.Name).ToList();

      String documentName = Path.GetFileNameWithoutExtension(this.ModelItem.Name);

      ISaveStructuredDocumentTemplateDialog dialog = ServiceProvider.GetGlobalService<ISaveStructuredDocumentTemplateDialogCreator>().CreateDialog(existingNames, documentName);

      if (dialog.ShowDialog() != true)
        return;

      // Invalid file-name characters are removed from the template name to form the file name,
      // while the unfiltered name is stored inside the template. Two names that differ only in
      // those characters map to the same file.
      String safeFileName = $"{String.Concat(dialog.TemplateName.Split(Path.GetInvalidFileNameChars()))}.strdoctemplate";
      String templatePath = Path.Combine(PelteRa.Models.Components.StructuredDocuments.Templates.Implementation.StructuredDocumentTemplateResolver.ProjectTemplatesFolder(project), safeFileName);

      structuredDocument.SaveAsTemplate(templatePath, dialog.TemplateName, dialog.TemplateDescription);

      MessageBox.Show($"Template '{dialog.TemplateName}' saved — it will show up under \"New Structured Document\".", "Save as Template", MessageBoxButton.OK, MessageBoxImage.Information);
      }

    private void OnDuplicate()
      {
      if (MessageBox.Show("Incoming links from other documents will not be duplicated.\n\nDuplicate the document?", "Duplicate Document", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
        return;

      // The copy is made from disk, so persist all documents first
      if (!this.Workspace.TrySaveAllDocuments())
        return;

      // Copying reads the file from disk, so it runs only after every document has saved
      // successfully; a failed or cancelled save aborts the copy.
      this.Container.CopyDocumentInto(this.ModelItem.FullPath, "Structured Document copy");
      }

    #region Commands
    private void OnOpen()
      {
      try
        {
        // Routing order: other file types are either imported as an SBOM or handed to the shell; a
        // document that cannot be opened goes to the repair tool; anything else opens in the
        // workspace. Any exception is shown to the user rather than propagated.
        if (this.ModelItem.FileType == IFile.EFileType.Other)
          {
          // An SBOM file is imported into the project instead of being opened externally
          if (SbomStrDocCodec.IsSbomFile(this.ModelItem.FullPath))
            this.Workspace.ImportSbomFileAsync(this.ModelItem.FullPath, this.ModelItem.Container);
          else
            this.OpenOtherDocument(this.ModelItem);
          }
        else if (!this.ModelItem.IsDocumentOpenable)
          {
          this.OpenRepairTool();
          }
        else
          this.OpenSupportedDocument(this.ModelItem);
        }
      catch (Exception exc)
        {
        MessageBox.Show("Error:\n" + exc.Message, "Error opening document", MessageBoxButton.OK, MessageBoxImage.Error);
        }
      }

    private Boolean CanOpen()
      {
      return true;
      }
    #endregion Commands

    #region Open functionality

    private void OpenSupportedDocument(IFile modelFile)
      {
      this.Workspace.OpenDocument(modelFile.Document);
      }

    private void OpenOtherDocument(IFile modelFile)
      {
      try
        {
        // UseShellExecute lets the operating system pick the handler for the file type.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(modelFile.FullPath) { UseShellExecute = true });
        }
      catch (System.ComponentModel.Win32Exception) when (LegacyArtefacts.For(modelFile.FullPath) is { } artefact)
        {
        // Legacy artefacts may have no installed opener; explain that instead of the generic process error
        MessageBox.Show(LegacyArtefacts.NoHandlerMessage(artefact), "Open " + modelFile.Name, MessageBoxButton.OK, MessageBoxImage.Information);
        }
      }
    #endregion Open functionality
    }

  /// <summary>Backing interface class for the MVVM pattern.</summary>
  /// <remarks>
  /// Defines the methods and properties that a view model class must implement to wrap/proxy (expose)
  /// a model folder object (<see cref="IFolder"/>) to the view/GUI on behalf of the view model.
  /// Each method/property is supposed to encapsulate or bridge properties of the underlying model
  /// instance to the corresponding view/GUI concept - in particular but not limited to commands
  /// exposed for <a href="https://learn.microsoft.com/en-us/dotnet/desktop/wpf/data/data-binding-overview">data binding</a> purposes.
  /// The view model's job includes preparing the underlying model data for customized use in the view/GUI.
  /// The business logic - if any - must not be implemented by this class but in the corresponding model class.
  /// </remarks>
  public sealed class FolderVM : ProjectItemContainerVM
    {
    /// <summary>Gets the type of project item hold by the view model element.</summary>
    public override ProjectItemVM.EType Type
      {
      get { return ProjectItemVM.EType.Folder; }
      }

    /// <summary>"group  an integer value for item sort sequence within parent container.</summary>
    /// <remarks>
    /// Should be trivial to implement: have your view model base class
    /// return its 'native' group type (e.g. int hard-coded value 0).
    /// </remarks>
    public override Int32 Group
      {
      get { return GROUP_FOLDER; }
      }

    /// <summary>Factory method to instantiate the view model class for a folder item.</summary>
    /// <returns>An instance of the corresponding view model class, fully initialized and ready for use in the GUI.</returns>
    internal static FolderVM Create( IFolder modelItem, ProjectItemContainerVM container, WorkspaceVM workspace, IUndoRedoActionManager actionManager, Boolean renameOnLoad )
      {
      return new FolderVM( modelItem, container, workspace, actionManager, renameOnLoad );
      }

    /// <summary>Default constructor (hidden, to be called via factory).</summary>
    private FolderVM( IFolder modelItem, ProjectItemContainerVM container, WorkspaceVM workspace, IUndoRedoActionManager actionManager, Boolean renameOnLoad )
      : base(modelItem, container, workspace, actionManager, renameOnLoad)
      {
      }
    }
  }
