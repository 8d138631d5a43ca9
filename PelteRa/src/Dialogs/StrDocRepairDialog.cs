/*
 * Runs StrDocRepairKit.Analyze over one document, wraps each diagnostic in a RepairRowVM row, and
 * sets a coloured banner from the counts of errors and warnings. Automatic repair, saving the raw
 * XML editor and restoring a backup each call ProjectFileSandbox.BackUp first when a project root
 * is set and the file exists, then change the file, set FileChanged and call Refresh to
 * re-analyze. The m_isEditing flag switches one text box between a read-only excerpt around the
 * selected problem and full-file editing with a line-number gutter that follows its scrolling.
 * "Ask AI" passes a prompt built from the current rows to the AI assistant service instead of
 * changing the file here.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelteRa.Assessment.Core;
using PelteRa.Assessment.Parsers;
using PelteRa.Services;
using PelteRa.Services.Configuration;
using PelteRa.ViewModels.Services.AI;
using Utilities.DotNet.Services;
using Utilities.DotNet.WPF.Controls;

namespace PelteRa.Dialogs
{
    /// <summary>
    /// "Check &amp; Repair" for a structured document: it runs the non-throwing diagnostics
    /// of StrDocRepairKit over the file, lists what is wrong and offers the automatic repairs,
    /// a raw XML editor, restoring a backup and an AI-assisted repair through "Ask AI".
    /// Every change takes a backup first and is followed by a re-analysis; the caller learns
    /// through FileChanged whether the document was changed.
    /// </summary>
    public partial class StrDocRepairDialog: DialogBase, INotifyPropertyChanged
    {
		private sealed class StrDocRepairDialogCreator: AutoRegisteredGlobalService<IStrDocRepairDialogCreator>, IStrDocRepairDialogCreator
		{
			/// <summary>
			/// ShowDialog blocks until the dialog closes, so the returned FileChanged covers every
			/// repair, save or restore made during that session.
			/// </summary>
			public bool ShowRepair( string fileName, string fullPath, string projectRoot )
			{
				var dialog = new StrDocRepairDialog( Application.Current.MainWindow, fileName, fullPath, projectRoot );
				dialog.ShowDialog();
				return dialog.FileChanged;
			}
		}


		/// <summary>
		/// Raised only through Notify; the dialog is its own DataContext, so every binding in the
		/// view listens to this event.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

        #region ViewModel

        // ---- banner --------------------------------------------------------

        private Brush m_bannerBackground = Brushes.Transparent;
        /// <summary>
        /// The banner setters are private and are only called from Refresh, which also re-raises
        /// all four names, so bindings update even when a setter returns early on an equal value.
        /// </summary>
        public Brush BannerBackground
        {
            get => m_bannerBackground;
            private set {
                if ( Equals( m_bannerBackground, value ) ) {
                    return;
                }
                m_bannerBackground = value;
                Notify( nameof( BannerBackground ) );
            }
        }

        private string m_bannerGlyph = "";
        public string BannerGlyph
        {
            get => m_bannerGlyph;
            private set {
                if ( string.Equals( m_bannerGlyph, value, StringComparison.Ordinal ) ) {
                    return;
                }
                m_bannerGlyph = value;
                Notify( nameof( BannerGlyph ) );
            }
        }

        private string m_bannerTitle = "";
        public string BannerTitle
        {
            get => m_bannerTitle;
            private set {
                if ( string.Equals( m_bannerTitle, value, StringComparison.Ordinal ) ) {
                    return;
                }
                m_bannerTitle = value;
                Notify( nameof( BannerTitle ) );
            }
        }

        private string m_bannerDetail = "";
        public string BannerDetail
        {
            get => m_bannerDetail;
            private set {
                if ( string.Equals( m_bannerDetail, value, StringComparison.Ordinal ) ) {
                    return;
                }
                m_bannerDetail = value;
                Notify( nameof( BannerDetail ) );
            }
        }

        // ---- diagnostics ---------------------------------------------------

        private List<RepairRowVM> m_rows = new List<RepairRowVM>();
        /// <summary>
        /// Rows is a plain List replaced as a whole on each Refresh, so the grid only updates when
        /// a new list is assigned and notified. HasFixableSelection is also raised because it is
        /// computed from Rows.
        /// </summary>
        public List<RepairRowVM> Rows
        {
            get => m_rows;
            private set {
                if ( Equals( m_rows, value ) ) {
                    return;
                }
                m_rows = value;
                Notify( nameof( HasFixableSelection ) );
                Notify( nameof( Rows ) );
            }
        }

        // ---- backups -------------------------------------------------------

        private List<BackupEntryVM> m_backups = new List<BackupEntryVM>();
        public List<BackupEntryVM> Backups
        {
            get => m_backups;
            private set {
                if ( Equals( m_backups, value ) ) {
                    return;
                }
                m_backups = value;
                Notify( nameof( Backups ) );
            }
        }

        private RepairRowVM m_selectedRow;
        /// <summary>
        /// ExcerptText is derived from the selected row, so it is always re-raised here. Outside
        /// editing, the shared text box is overwritten with the new excerpt; while editing, the
        /// user's unsaved XML is left alone.
        /// </summary>
        public RepairRowVM SelectedRow
        {
            get => m_selectedRow;
            set {
                if ( Equals( m_selectedRow, value ) ) {
                    return;
                }
                m_selectedRow = value;
                Notify( nameof( SelectedRow ) );
                Notify( nameof( ExcerptText ) );
                if ( !m_isEditing ) {
                    EditorText = ExcerptText;
                    Notify( nameof( EditorText ) );
                }
            }
        }

        /// <summary>
        /// False shows the excerpt, true shows the full editable file. It is changed only in
        /// OnEditXml, OnSaveEdit and OnCancelEdit, and has no setter, so each change must be
        /// followed by NotifyEditorState.
        /// </summary>
        private bool m_isEditing;

        private BackupEntryVM m_selectedBackup;
        public BackupEntryVM SelectedBackup
        {
            get => m_selectedBackup;
            set {
                if ( Equals( m_selectedBackup, value ) ) {
                    return;
                }
                m_selectedBackup = value;
                Notify( nameof( SelectedBackup ) );
                Notify( nameof( HasSelectedBackup ) );
            }
        }

        private bool m_fileChanged;
        /// <summary>Lets the caller know the document actually changed.</summary>
        internal bool FileChanged
        {
            get => m_fileChanged;
            // Once true it stays true for the life of the dialog: repairs OR their result into it,
            // and save and restore only ever set it to true.
            private set {
                if ( m_fileChanged == value ) {
                    return;
                }
                m_fileChanged = value;
                Notify( nameof( FileChanged ) );
            }
        }

        public bool HasSelectedBackup => SelectedBackup != null;

        /// <summary>
        /// True when at least one checked row has an automatic fix. It is false for an empty row
        /// list, and it matches the filter OnRepair uses to build its choices.
        /// </summary>
        public bool HasFixableSelection => Rows.Any( r => r.CanFix && r.IsChosen );

        /// <summary>
        /// Computed again on each read; the file itself is read at most once per Refresh through
        /// the m_fileLines cache.
        /// </summary>
        public string ExcerptText => BuildExcerpt();

        // The raw document, numbered, around the selected problem's line — read once and
        // cached; it is only meaningful (and only surfaced) when the parser named a line.
        private string[] m_fileLines;

        // ---- raw XML editor ------------------------------------------------

        public bool IsExcerptMode => !m_isEditing;

        /// <summary>
        /// These editor-state properties are all derived from m_isEditing and carry no setters;
        /// NotifyEditorState raises them together. The editor height is 140 for the excerpt and 340
        /// for editing.
        /// </summary>
        public Visibility ExcerptModeVisibility => m_isEditing ? Visibility.Collapsed : Visibility.Visible;

        public Visibility EditModeVisibility => m_isEditing ? Visibility.Visible : Visibility.Collapsed;

        public string EditorHeader => m_isEditing
            ? "Raw XML (editing — Save & re-analyze applies, backup first)"
            : "File excerpt";

        public double EditorHeight => m_isEditing ? 340 : 140;

        private string m_editorText = string.Empty;
        public string EditorText
        {
            get => m_editorText;
            set {
                if ( string.Equals( m_editorText, value, StringComparison.Ordinal ) ) {
                    return;
                }
                m_editorText = value;
                Notify( nameof( EditorText ) );
            }
        }
        #endregion

        /// <summary>
        /// The fields are stored before InitializeComponent because Refresh and the handlers read
        /// them. Refresh runs before DataContext is set, so the first binding pass already sees the
        /// banner, rows and backups.
        /// </summary>
        internal StrDocRepairDialog( Window owner, string fileName, string fullPath, string projectRoot )
            : base( owner )
        {
            m_fileName = fileName;
            m_fullPath = fullPath;
            m_projectRoot = projectRoot;
            InitializeComponent();
            // ScrollChanged is a routed event that bubbles up from the ScrollViewer inside the
            // TextBox template, so it is attached with AddHandler on the editor rather than
            // through a CLR event.
            XmlEditor.AddHandler( ScrollViewer.ScrollChangedEvent,
                new ScrollChangedEventHandler( OnEditorScrolled ) );
            Title = "Check & Repair — " + fileName;
            Refresh();
            DataContext = this;
        }

        // ---------------------------------------------------------------

        private void Refresh()
        {
            // Each row receives OnRowChanged, so ticking or unticking it re-evaluates
            // HasFixableSelection on the dialog.
            var report = StrDocRepairKit.Analyze( m_fullPath, m_projectRoot );
            Rows = report.Diagnostics.Select( d => new RepairRowVM( d, OnRowChanged ) ).ToList();

            var errors = report.Diagnostics.Count( d => d.Severity == ERepairSeverity.Error );
            var warnings = report.Diagnostics.Count( d => d.Severity == ERepairSeverity.Warning );
            // Green when there are no diagnostics at all, red as soon as one error exists, and
            // amber for any other non-empty result. For example, 0 errors and 3 warnings gives
            // "loads, but has issues" with "3 warning(s)".
            if ( report.Diagnostics.Count == 0 ) {
                BannerGlyph = "✔";
                BannerBackground = new SolidColorBrush( Color.FromRgb( 0xDF, 0xF3, 0xDF ) );
                BannerTitle = "No problems found";
                BannerDetail = $"The document is structurally sound ({report.ItemCount} item(s), {report.ItemTypeCount} item type(s)).";
            } else if ( errors > 0 ) {
                BannerGlyph = "✖";
                BannerBackground = new SolidColorBrush( Color.FromRgb( 0xFA, 0xE3, 0xE3 ) );
                BannerTitle = "This document cannot be loaded";
                BannerDetail = $"{errors} error(s) and {warnings} warning(s) found — {report.FixableCount} can be fixed automatically. " +
                    "A backup is taken before any change.";
            } else {
                BannerGlyph = "⚠";
                BannerBackground = new SolidColorBrush( Color.FromRgb( 0xFB, 0xEF, 0xD8 ) );
                BannerTitle = "The document loads, but has issues";
                BannerDetail = $"{warnings} warning(s) found — {report.FixableCount} can be fixed automatically. " +
                    "A backup is taken before any change.";
            }

            // The backup list is rebuilt from disk, so the old selection is cleared. m_fileLines
            // is cleared before SelectedRow is set, so the excerpt for the first row is read from
            // the file's current content.
            Backups = BuildBackupList();
            SelectedBackup = null;
            m_fileLines = null; // the file may have changed underneath us
            SelectedRow = Rows.FirstOrDefault();
            Notify( nameof( Rows ) );
            Notify( nameof( Backups ) );
            Notify( nameof( BannerGlyph ) );
            Notify( nameof( BannerBackground ) );
            Notify( nameof( BannerTitle ) );
            Notify( nameof( BannerDetail ) );
            Notify( nameof( HasFixableSelection ) );
        }

        /// <summary>
        /// Only checked rows with an automatic fix become choices, each carrying the diagnostic's
        /// code, key and whether the alternate fix was picked. With nothing chosen, the method
        /// returns without a backup, a log or a re-analysis.
        /// </summary>
        private void OnRepair( object sender, RoutedEventArgs e )
        {
            var choices = Rows
                .Where( r => r.CanFix && r.IsChosen )
                .Select( r => new RepairChoice( r.Diagnostic.Code, r.Diagnostic.Key, r.UseAlternate ) )
                .ToList();
            if ( choices.Count == 0 ) {
                return;
            }
            try {
                // One backup covers the whole batch.
                if ( m_projectRoot != null && File.Exists( m_fullPath ) ) {
                    ProjectFileSandbox.BackUp( m_projectRoot, m_fullPath );
                }
                var result = StrDocRepairKit.Repair( m_fullPath, m_projectRoot, choices );
                // ORed so a repair that changes nothing does not hide an earlier change made in
                // the same session.
                FileChanged = FileChanged || result.Changed;
                ServiceProvider.GetGlobalService<IOperationLogDialogCreator>().ShowLog(
                    "Repair Document",
                    result.Changed
                        ? $"Repaired '{m_fileName}' — {choices.Count} fix(es) applied."
                        : $"'{m_fileName}' was not changed.",
                    result.Log );
            } catch ( Exception ex ) {
                // A failure is reported but does not skip the Refresh below, so the rows always
                // reflect whatever is on disk afterwards.
                MessageBox.Show( "The repair failed:\n" + ex.Message, "Repair Document",
                    MessageBoxButton.OK, MessageBoxImage.Error );
            }
            Refresh(); // re-analyze against the new bytes, as the save does
        }

        private void OnReanalyze( object sender, RoutedEventArgs e )
        {
            Refresh();
        }

        /// <summary>
        /// Loads the whole file into the editor. If the read fails, the dialog stays in excerpt
        /// mode and nothing else changes. On success it switches to editing, forces a gutter
        /// rebuild and moves the caret to the problem line.
        /// </summary>
        private void OnEditXml( object sender, RoutedEventArgs e )
        {
            try {
                EditorText = File.ReadAllText( m_fullPath );
            } catch ( Exception ex ) {
                MessageBox.Show( "Could not read the file:\n" + ex.Message, "Edit XML",
                    MessageBoxButton.OK, MessageBoxImage.Error );
                return;
            }
            m_isEditing = true;
            NotifyEditorState();
            // Clearing the cached count makes the deferred RebuildGutter redraw even if the line
            // count happens to equal the last one it drew.
            m_gutterLineCount = -1; // the selection may have moved since the last edit
            // Deferred until after layout, so LineCount reflects the newly loaded text.
            Dispatcher.BeginInvoke( (Action)RebuildGutter, System.Windows.Threading.DispatcherPriority.Loaded );
            // Land the editor on the offending line: scroll to it and put the caret there, so
            // the user sees the actual XML instead of the top of a document they have not edited.
            int? line = SelectedRow?.Diagnostic.Line;
            // Nothing is scrolled when the selected problem has no line, or a line of zero or
            // below; the editor then stays at the top.
            if ( line is int n && n > 0 ) {
                Dispatcher.BeginInvoke( (Action)( () => {
                    // The index is zero-based and clamped to the existing lines. For problem line
                    // 50 in a 20-line text it becomes 19.
                    int idx = Math.Min( n - 1, Math.Max( 0, XmlEditor.LineCount - 1 ) );
                    XmlEditor.ScrollToLine( idx );
                    XmlEditor.CaretIndex = XmlEditor.GetCharacterIndexFromLineIndex( idx );
                    XmlEditor.Focus();
                } ), System.Windows.Threading.DispatcherPriority.Loaded );
            }
        }

        // Every keystroke can shift the line count, if only by one — rebuild the gutter so it
        // never drifts out of step with the text.
        private void OnEditorTextChanged( object sender, TextChangedEventArgs e )
        {
            // EditorText is also set with excerpt text while not editing; this guard keeps the
            // gutter from being rebuilt from that text.
            if ( m_isEditing ) {
                RebuildGutter();
            }
        }

        // The gutter is a plain mirror of the editor's line structure; the two scroll
        // independently unless something ties them together — so the editor drives the mirror.
        private void OnEditorScrolled( object sender, ScrollChangedEventArgs e )
        {
            if ( !m_isEditing ) {
                return;
            }
            // The gutter's ScrollViewer is looked up on every scroll event; if its template has
            // not been applied yet the lookup yields null and the scroll is skipped.
            ScrollViewer gutter = FindScrollViewer( LineGutter );
            gutter?.ScrollToVerticalOffset( e.VerticalOffset );
        }

        private int m_gutterLineCount = -1;
        private int m_gutterProblemLine = -1;

        private void RebuildGutter()
        {
            // TextBox.LineCount is -1 before layout has measured the text, so at least one gutter
            // line is always drawn.
            int lines = Math.Max( 1, XmlEditor.LineCount );
            int problem = SelectedRow?.Diagnostic.Line ?? -1;
            // Skipped when neither the line count nor the marked problem line has changed, so
            // typing within a line does not rebuild the gutter text.
            if ( lines == m_gutterLineCount && problem == m_gutterProblemLine ) {
                return;
            }
            m_gutterLineCount = lines;
            m_gutterProblemLine = problem;
            var sb = new StringBuilder( lines * 7 );
            for ( int i = 1; i <= lines; i++ ) {
                sb.Append( i == problem ? "►" : " " ).Append( i ).AppendLine();
            }
            LineGutter.Text = sb.ToString();
        }

        // The gutter TextBox carries no ScrollViewer style of its own, so its inner one is
        // found by walking the (tiny) visual tree rather than assuming a template.
        private static ScrollViewer FindScrollViewer( DependencyObject node )
        {
            // A depth-first search that returns the node itself if it is a ScrollViewer, otherwise
            // the first one found among its descendants, or null.
            if ( node is ScrollViewer sv ) {
                return sv;
            }
            int count = VisualTreeHelper.GetChildrenCount( node );
            for ( int i = 0; i < count; i++ ) {
                var found = FindScrollViewer( VisualTreeHelper.GetChild( node, i ) );
                if ( found != null ) {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Saves the editor text as-is: backup first, then the text is written to a uniquely named
        /// temporary file and moved over the original. new UTF8Encoding(true) writes a UTF-8 byte
        /// order mark.
        /// </summary>
        private void OnSaveEdit( object sender, RoutedEventArgs e )
        {
            try {
                if ( m_projectRoot != null && File.Exists( m_fullPath ) ) {
                    ProjectFileSandbox.BackUp( m_projectRoot, m_fullPath );
                }
                // Written through a temporary file, but without validating the content first:
                // editing is precisely for files that will NOT parse yet.
                string tmp = m_fullPath + ".tmp-" + Guid.NewGuid().ToString( "N" );
                File.WriteAllText( tmp, EditorText, new UTF8Encoding( true ) );
                if ( File.Exists( m_fullPath ) ) {
                    File.Delete( m_fullPath );
                }
                File.Move( tmp, m_fullPath );
                FileChanged = true;
            } catch ( Exception ex ) {
                // On failure the dialog stays in edit mode with the user's text intact, and no
                // re-analysis runs.
                MessageBox.Show( "Could not save the file:\n" + ex.Message, "Edit XML",
                    MessageBoxButton.OK, MessageBoxImage.Error );
                return;
            }
            m_isEditing = false;
            NotifyEditorState();
            Refresh(); // the whole point: re-diagnose against what is on disk now
        }

        /// <summary>
        /// Discards the edited text without touching the file and puts the excerpt of the selected
        /// row back into the shared text box.
        /// </summary>
        private void OnCancelEdit( object sender, RoutedEventArgs e )
        {
            m_isEditing = false;
            NotifyEditorState();
            Notify( nameof( ExcerptText ) );
            EditorText = ExcerptText;
            Notify( nameof( EditorText ) );
        }

        /// <summary>
        /// Must follow every change to m_isEditing, since none of these derived properties can
        /// raise their own change notification.
        /// </summary>
        private void NotifyEditorState()
        {
            Notify( nameof( IsExcerptMode ) );
            Notify( nameof( ExcerptModeVisibility ) );
            Notify( nameof( EditModeVisibility ) );
            Notify( nameof( EditorHeader ) );
            Notify( nameof( EditorHeight ) );
            Notify( nameof( EditorText ) );
        }

        /// <summary>
        /// Needs a selected backup and an explicit Yes. The current file is itself backed up before
        /// being overwritten, so the restore can be undone from the refreshed backup list.
        /// </summary>
        private void OnRestoreBackup( object sender, RoutedEventArgs e )
        {
            var entry = SelectedBackup;
            if ( entry == null ) {
                return;
            }
            if ( MessageBox.Show(
                    $"Replace the current content of '{m_fileName}' with the backup from {entry.Display}?\n\n" +
                    "The current file is backed up first.",
                    "Restore Backup",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning ) != MessageBoxResult.Yes ) {
                return;
            }
            try {
                if ( m_projectRoot != null && File.Exists( m_fullPath ) ) {
                    ProjectFileSandbox.BackUp( m_projectRoot, m_fullPath );
                }
                File.Copy( entry.FullPath, m_fullPath, true );
                FileChanged = true;
            } catch ( Exception ex ) {
                MessageBox.Show( "The backup could not be restored:\n" + ex.Message, "Restore Backup",
                    MessageBoxButton.OK, MessageBoxImage.Error );
            }
            // Runs after success or failure alike, so the rows and the backup list reflect the
            // file as it is now.
            Refresh();
        }

        /// <summary>
        /// Only opens the assistant with the prompt, the file path and the project root;
        /// FileChanged is not set here.
        /// </summary>
        private void OnAskAI( object sender, RoutedEventArgs e )
        {
            ServiceProvider.GetGlobalService<IAIAssistantDialogService>()
                .ShowAIAssistant( BuildAiRepairPrompt(), m_fullPath, m_projectRoot );
        }

        /// <summary>
        /// Lists every current row with its severity, message, line when known, and a marker when
        /// it has no automatic fix. It adds a review request when there are no rows, then the
        /// editing instructions for the assistant.
        /// </summary>
        private string BuildAiRepairPrompt()
        {
            var sb = new StringBuilder();
            // Instruct the built-in agent (it holds the file content as attached context): it
            // applies repairs with its propose_file_edits tool — one "Edit proposal"
            // with Accept/Reject — instead of pasting a whole document for the user to copy.
            sb.AppendLine( $"The structured document '{m_fileName}' is attached as raw XML. The deterministic Check & Repair analysis found:" );
            sb.AppendLine();
            if ( Rows.Count == 0 ) {
                sb.AppendLine( "- no structural problems, but I still want you to review the document." );
            }
            foreach ( var row in Rows ) {
                string where = row.Diagnostic.Line is int ln ? $" (line {ln})" : "";
                string fix = row.CanFix ? "" : " [no deterministic fix available]";
                sb.AppendLine( $"- [{row.Diagnostic.Severity}] {row.Message}{where}{fix}" );
            }
            sb.AppendLine();
            sb.AppendLine( "Please analyze the attached XML and repair it so PelteRa can load it, focusing on the " +
                           "problems without a deterministic fix." );
            sb.AppendLine( "Keep every unaffected item exactly as it is, preserve all identifiers you don't have to change, " +
                           "and list every change you make." );
            sb.AppendLine( "Fix it by calling the propose_file_edits tool with minimal, exact " +
                           "find/replace edits — each 'find' must be a unique substring of the attached file. I get one approval card; approving modifies the original file atomically with a backup. Do NOT paste the corrected document into the chat and do NOT create new project documents. Only if the file is too damaged for targeted edits, fall back to one complete ```xml code block (that gives me an Apply button instead)." );
            if ( m_projectRoot != null ) {
                // The project-relative path is used when the full path starts with the root,
                // ignoring case. For example, root C:\P and path C:\P\docs\a.xml give docs\a.xml;
                // otherwise the bare file name is used.
                string rel = m_fullPath.StartsWith( m_projectRoot, StringComparison.OrdinalIgnoreCase )
                    ? m_fullPath.Substring( m_projectRoot.Length ).TrimStart( '\\', '/' )
                    : m_fileName;
                sb.AppendLine( $"Write the corrected document back to '{rel}' in the project (a backup is taken automatically)." );
            }
            return sb.ToString();
        }

        #region private instance methods

        /// <summary>
        /// Passed to every row and called from its IsChosen setter, so the repair action's
        /// availability follows the check boxes.
        /// </summary>
        private void OnRowChanged()
        {
            Notify( nameof( HasFixableSelection ) );
        }

        /// <summary>
        /// Without a project root there are no backups; otherwise there is one entry per path from
        /// ProjectFileSandbox.BackupsOf, in the order it returns them.
        /// </summary>
        private List<BackupEntryVM> BuildBackupList()
        {
            if ( m_projectRoot == null ) {
                return new List<BackupEntryVM>();
            }
            return ProjectFileSandbox.BackupsOf( m_projectRoot, m_fullPath )
                .Select( p => new BackupEntryVM( p ) )
                .ToList();
        }

        private string BuildExcerpt()
        {
            int? line = SelectedRow?.Diagnostic.Line;
            if ( line == null ) {
                return "(no location for this problem)";
            }
            try {
                // The file is read only on the first excerpt after a Refresh. A failed read is not
                // cached, so the next selection tries again.
                m_fileLines ??= File.ReadAllLines( m_fullPath );
            } catch ( Exception ex ) {
                return "(could not read the file: " + ex.Message + ")";
            }
            var sb = new StringBuilder();
            int ln = line.Value;
            for ( int i = Math.Max( 0, ln - 4 ); i < Math.Min( m_fileLines.Length, ln + 3 ); i++ ) {
                sb.Append( i + 1 == ln ? "► " : "  " )
                    .Append( (i + 1).ToString( System.Globalization.CultureInfo.InvariantCulture ).PadLeft( 5 ) )
                    .Append( "  " )
                    .AppendLine( m_fileLines[i] );
            }
            return sb.ToString();
        }

		#endregion

		/// <summary>
		/// The three path fields are set once in the constructor. m_projectRoot may be null, which
		/// turns off backups, the backup list and the project-relative path in the AI prompt.
		/// </summary>
		private readonly string m_fileName;

		private readonly string m_fullPath;

		private readonly string m_projectRoot;

		#region INotifyPropertyChanged and contracts implementation

		/// <summary>
		/// Raises PropertyChanged for one property name; callers pass nameof values, so renames
		/// stay in step.
		/// </summary>
		private void Notify( string name )
		{
			PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( name ) );
		}

		#endregion
	}

    /// <summary>
    /// One diagnostic, wrapped for the fix grid: a check box (default on only for deterministic
    /// fixes), the problem text, and — where there is a choice — a combo switching between the
    /// two deterministic fixes.
    /// </summary>
    public sealed class RepairRowVM: INotifyPropertyChanged
    {
        #region ViewModel

        /// <summary>
        /// Starts as the diagnostic's CanAutoFix and is assigned through the field in the
        /// constructor, so the callback does not run during construction. Later changes call back
        /// into the dialog.
        /// </summary>
        private bool m_isChosen;
        public bool IsChosen
        {
            get => m_isChosen;
            set {
                if ( m_isChosen == value ) {
                    return;
                }
                m_isChosen = value;
                Notify( nameof( IsChosen ) );
                m_onChanged();
            }
        }

        /// <summary>
        /// Holds zero, one or two entries: the primary fix description first, then the alternate,
        /// each added only when it is not null.
        /// </summary>
        public List<string> FixOptions
        {
            get;
        }

        /// <summary>
        /// Index into FixOptions as chosen in the combo box; it also raises UseAlternate, which is
        /// derived from it.
        /// </summary>
        private int m_selectedFixIndex;
        public int SelectedFixIndex
        {
            get => m_selectedFixIndex;
            set {
                if ( m_selectedFixIndex == value ) {
                    return;
                }
                m_selectedFixIndex = value;
                Notify( nameof( UseAlternate ) );
                Notify( nameof( SelectedFixIndex ) );
            }
        }

        /// <summary>
        /// Index 1 picks the alternate fix; OnRepair passes this flag into each RepairChoice.
        /// </summary>
        public bool UseAlternate => SelectedFixIndex == 1;

        /// <summary>
        /// Shown instead of the combo box when there is at most one option, with a fallback message
        /// when the diagnostic has no fix description.
        /// </summary>
        public string FixText => Diagnostic.FixDescription ??
            "No automatic fix — restore a backup, use the File History pane, or ask the AI assistant.";

        /// <summary>
        /// The combo box appears only when both a primary and an alternate fix exist; the two
        /// visibilities are always opposite.
        /// </summary>
        public Visibility FixComboVisibility => FixOptions.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

        public Visibility FixTextVisibility => FixOptions.Count > 1 ? Visibility.Collapsed : Visibility.Visible;

        #endregion

        /// <summary>
        /// The row keeps the diagnostic it wraps and the dialog's callback; its fix list is built
        /// once here and never changes.
        /// </summary>
        internal RepairRowVM( StrDocDiagnostic diagnostic, Action onChanged )
        {
            Diagnostic = diagnostic;
            m_onChanged = onChanged;
            m_isChosen = diagnostic.CanAutoFix;
            FixOptions = new List<string>();
            if ( diagnostic.FixDescription != null ) {
                FixOptions.Add( diagnostic.FixDescription );
            }
            if ( diagnostic.AlternateFixDescription != null ) {
                FixOptions.Add( diagnostic.AlternateFixDescription );
            }
        }

        public StrDocDiagnostic Diagnostic
        {
            get;
        }

        public string Message => Diagnostic.Message;

        /// <summary>
        /// Empty when the diagnostic has no line; otherwise the number, formatted with the
        /// invariant culture.
        /// </summary>
        public string LineText => Diagnostic.Line?.ToString( System.Globalization.CultureInfo.InvariantCulture ) ?? "";

        public bool CanFix => Diagnostic.CanAutoFix;

        /// <summary>
        /// Error and Warning have their own glyph, and any other severity falls back to the
        /// information glyph; SeverityBrush below follows the same three cases.
        /// </summary>
        public string SeverityGlyph =>
            Diagnostic.Severity == ERepairSeverity.Error ? "✖" :
            Diagnostic.Severity == ERepairSeverity.Warning ? "⚠" : "ℹ";

        public Brush SeverityBrush =>
            Diagnostic.Severity == ERepairSeverity.Error ? Brushes.Firebrick :
            Diagnostic.Severity == ERepairSeverity.Warning ? Brushes.DarkOrange : Brushes.SteelBlue;

        /// <summary>
        /// Callback supplied by the dialog; it is invoked on every real change of IsChosen.
        /// </summary>
        private readonly Action m_onChanged;

		#region INotifyPropertyChanged implementation

/// <summary>
/// Raised through Notify for the grid's bindings on this row.
/// </summary>
public event PropertyChangedEventHandler PropertyChanged;

private void Notify(string name)
{
    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

		#endregion
	}
}
