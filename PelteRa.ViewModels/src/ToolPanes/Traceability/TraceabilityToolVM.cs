/*
 * Keeps a traceability report and a one-line summary for the workspace's current project, and
 * exports the report to .xlsx. The report is compiled only while the pane is visible: becoming
 * visible triggers Refresh, and so does a change of project while the pane is shown. A project
 * change while the pane is hidden only clears the report. Export compiles first when no report
 * exists. The status line falls back to the no-project text whenever Refresh finds no project.
 * Dispose removes both event subscriptions made in the constructor.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Projects;
using PelteRa.ViewModels.ToolPanes.Projects;
using Utilities.DotNet.WPF.Commands;

namespace PelteRa.ViewModels.ToolPanes.Traceability
   {
   /// <summary>The Traceability tool pane: shows the <see cref="TraceabilityReport"/> of the current project's structured documents and exports it to .xlsx with <see cref="TraceabilityXlsxExport"/>.</summary>
   public sealed class TraceabilityToolVM : ToolPaneVM
      {
      private TraceabilityReport m_report;
      /// <summary>
      /// Starts with the no-project text; Refresh sets it back whenever no project is open.
      /// </summary>
      private String m_statusText = NO_PROJECT_TEXT;

      private const String NO_PROJECT_TEXT = "Open a project to see its traceability.";

      public TraceabilityToolVM(WorkspaceVM workspace) : base(workspace)
         {
         RefreshCommand = new DelegateCommand(Refresh);
         ExportCommand = new DelegateCommand(OnExport);

         // Subscribed for the pane's lifetime and removed again in Dispose, so the workspace's
         // event list does not keep this pane reachable.
         Workspace.PropertyChanged += OnWorkspacePropertyChangedEvent;
         // The report is compiled when the pane is shown, not for every project that is opened.
         PropertyChanged += OnOwnPropertyChangedEvent;
         }

      public override String Title => "Traceability";

      public override String ContentId => Title;

      /// <summary>The last compiled report; null until the pane is shown with a project open.</summary>
      public TraceabilityReport Report
         {
         get => m_report;
         private set
            {
            // Compared by reference, so each Refresh that builds a new report object notifies,
            // even when its contents match the old one.
            if (ReferenceEquals(m_report, value)) return;
            m_report = value;
            OnPropertyChanged(nameof(Report));
            }
         }

      public String StatusText
         {
         get => m_statusText;
         private set
            {
            if (m_statusText == value) return;
            m_statusText = value;
            OnPropertyChanged(nameof(StatusText));
            }
         }

      public ICommand RefreshCommand { get; }

      public ICommand ExportCommand { get; }

      /// <summary>Compiles the report again from every structured document of the current project.</summary>
      public void Refresh()
         {
         IProject project = Workspace.CurrentProject;
         if (project == null)
            {
            Report = null;
            StatusText = NO_PROJECT_TEXT;
            return;
            }

         // Documents that could not be loaded are left out of the analysis and only counted. With
         // skipped = 2 the status text ends " 2 document(s) could not be loaded and are left
         // out."; with 0 nothing is appended.
         var (documents, skipped) = ProjectItemContainerVM.CollectStructuredDocuments(project);
         TraceabilityReport report = TraceabilityAnalyzer.Analyze(documents);
         Report = report;
         StatusText = $"{report.LinkedItems} of {report.TotalItems} item(s) linked ({report.CoveragePercent} %), {report.Pairs.Count} document pair(s), {report.Orphans.Count} orphan(s)."
            + (skipped > 0 ? $" {skipped} document(s) could not be loaded and are left out." : String.Empty);
         }

      protected override void Dispose(Boolean disposing)
         {
         Workspace.PropertyChanged -= OnWorkspacePropertyChangedEvent;
         PropertyChanged -= OnOwnPropertyChangedEvent;
         base.Dispose(disposing);
         }

      private void OnExport()
         {
         if (Report == null)
            Refresh();
         // Checked again because Refresh leaves Report null when no project is open; export then
         // does nothing and shows no dialog.
         if (Report == null)
            return;

         var dialog = new Microsoft.Win32.SaveFileDialog
            {
            Filter = "Excel files (*.xlsx)|*.xlsx",
            Title = "Export traceability report",
            OverwritePrompt = true,
            FileName = (Workspace.CurrentProject?.Name ?? "Project") + " traceability",
            AddExtension = true
            };
         // ShowDialog returns a nullable bool, so a cancelled or closed dialog ends the export
         // here.
         if (dialog.ShowDialog() != true)
            return;

         try
            {
            TraceabilityXlsxExport.Save(dialog.FileName, Report);
            }
         catch (Exception exception)
            {
            MessageBox.Show("An error occurred while exporting the traceability report:\n" + exception.Message,
               "Export traceability report", MessageBoxButton.OK, MessageBoxImage.Error);
            }
         }

      private void OnWorkspacePropertyChangedEvent(Object sender, PropertyChangedEventArgs e)
         {
         // Only a change of the current project matters; every other workspace property is
         // ignored.
         if (e.PropertyName != nameof(WorkspaceVM.CurrentProject))
            return;

         // A hidden pane only drops the old project's report; it is compiled again when shown.
         if (IsVisible)
            Refresh();
         else
            Report = null;
         }

      private void OnOwnPropertyChangedEvent(Object sender, PropertyChangedEventArgs e)
         {
         // Only a change to visible compiles the report; hiding the pane keeps the last report.
         if (e.PropertyName == nameof(IsVisible) && IsVisible)
            Refresh();
         }
      }
   }
