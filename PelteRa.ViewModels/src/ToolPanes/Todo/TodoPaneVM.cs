using System;
using System.Collections.Generic;

using PelteRa.Models.Common.Documents;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Issues;
using PelteRa.Models.Projects;
using PelteRa.ViewModels.Services.Documents;

using Utilities.DotNet.Collections.Observables;
using Utilities.DotNet.WPF.Commands;

namespace PelteRa.ViewModels.ToolPanes.Todo
   {
   /// <summary>A TODO / FIXME / TBD marker found in a project document, in VM terms — the owning document plus the scanner's finding (location string, marker token, context, severity).</summary>
   public sealed class TodoMarkerVM
      {
      /// <summary>
      /// Copies the scanner result's fields into plain read-only properties, so each row is a fixed
      /// snapshot and does not follow later edits to the document.
      /// </summary>
      internal TodoMarkerVM(IDocument document, String documentName, DocumentMarkerScanner.MarkerIssue marker)
         {
         Document = document;
         DocumentName = documentName;
         Location = marker.Location;
         Marker = marker.Marker;
         Context = marker.Context;
         Severity = marker.Severity;
         }

      /// <summary>
      /// Kept internal so OpenMarker can hand the document to the workspace without exposing it to
      /// bindings.
      /// </summary>
      internal IDocument Document { get; }

      public String DocumentName { get; }

      public String Location { get; }

      public String Marker { get; }

      public String Context { get; }

      public EIssueSeverity Severity { get; }
      }

   /// <summary>Tool pane listing every TODO / FIXME / TBD marker across a project's structured documents — opening a row opens the owning document.</summary>
   public sealed class TodoPaneVM : ToolPaneVM
      {
      public override String Title
         {
         get { return "TODO"; }
         }

      public override String ContentId
         {
         get { return this.Title; }
         }

      public String StatusText
         {
         get { return m_StatusText; }
         private set
            {
            // An ordinal match with the current text returns early, so PropertyChanged is raised
            // only when the visible text actually changes.
            if (String.Equals(m_StatusText, value, StringComparison.Ordinal))
               return;

            m_StatusText = value;
            this.OnPropertyChanged(nameof(this.StatusText));
            }
         }

      /// <summary>
      /// Emptied and refilled by each Refresh, so bindings see one Clear followed by one Add per
      /// marker.
      /// </summary>
      public ObservableList<TodoMarkerVM> Markers { get; } = new ObservableList<TodoMarkerVM>();

      public IDelegateCommand RefreshCommand { get; }

      public IDelegateCommand OpenMarkerCommand { get; }

      /// <summary>
      /// Starts out equal to the no-project message, so the pane shows the right hint before any
      /// Refresh has run.
      /// </summary>
      private String m_StatusText = "Open a project to list its TODO / FIXME / TBD markers.";

      /// <summary>
      /// The constructor does not scan. The list stays empty until CurrentProject changes or
      /// RefreshCommand is invoked.
      /// </summary>
      public TodoPaneVM(WorkspaceVM workspace) : base(workspace)
         {
         this.RefreshCommand = new DelegateCommand(this.Refresh);
         this.OpenMarkerCommand = new DelegateCommand<TodoMarkerVM>(this.OpenMarker);

         this.Workspace.PropertyChanged += this.OnWorkspacePropertyChanged;
         }

      public void Refresh()
         {
         // Clearing first means the no-project path also leaves an empty list rather than stale
         // rows from the previous project.
         this.Markers.Clear();

         IProject project = this.Workspace.CurrentProject;
         if (project == null)
            {
            this.StatusText = "Open a project to list its TODO / FIXME / TBD markers.";
            return;
            }

         foreach (IStructuredDocument document in EnumerateStructuredDocuments(project))
            {
            IReadOnlyList<DocumentMarkerScanner.MarkerIssue> found;
            // If a document's scan throws, that document is skipped without any message. Its
            // markers are missing from the list and from the count below.
            try
               {
               found = DocumentMarkerScanner.Scan(document);
               }
            catch
               {
               continue;
               }

            foreach (DocumentMarkerScanner.MarkerIssue marker in found)
               this.Markers.Add(new TodoMarkerVM(document, document.File.Name, marker));
            }

         // For example, three findings give "3 marker(s) across the project." and none gives the
         // "No … markers found" text.
         this.StatusText = this.Markers.Count == 0
            ? "No TODO / FIXME / TBD markers found in the project."
            : this.Markers.Count + " marker(s) across the project.";
         }

      protected override void Dispose(Boolean disposing)
         {
         // The event is unhooked whatever the value of disposing, so the workspace stops calling
         // Refresh on a pane that is being torn down.
         this.Workspace.PropertyChanged -= this.OnWorkspacePropertyChanged;

         if (disposing)
            this.Markers.Clear();

         base.Dispose(disposing);
         }

      private void OpenMarker(TodoMarkerVM marker)
         {
         // The command parameter comes from the view, and a null parameter (no row selected) is
         // ignored.
         if (marker == null)
            return;

         this.Workspace.OpenDocument(marker.Document);
         }

      private void OnWorkspacePropertyChanged(Object sender, System.ComponentModel.PropertyChangedEventArgs e)
         {
         // Only a CurrentProject change triggers a full rescan. Other workspace property changes
         // are ignored.
         if (e.PropertyName == nameof(WorkspaceVM.CurrentProject))
            this.Refresh();
         }

      /// <summary>Walks the project tree depth-first, yielding every file that is a structured document.</summary>
      private static IEnumerable<IStructuredDocument> EnumerateStructuredDocuments(IProjectItemContainer container)
         {
         foreach (IProjectItem item in container.Items)
            {
            // A file of structured-document type whose Document is not an IStructuredDocument is
            // skipped rather than cast.
            if (item is IFile file && file.FileType == IFile.EFileType.StructuredDocument)
               {
               if (file.Document is IStructuredDocument document)
                  yield return document;
               }

            // This check is separate from the file check, so any item that is a container is
            // descended into.
            if (item is IProjectItemContainer subContainer)
               foreach (IStructuredDocument document in EnumerateStructuredDocuments(subContainer))
                  yield return document;
            }
         }
      }
   }
