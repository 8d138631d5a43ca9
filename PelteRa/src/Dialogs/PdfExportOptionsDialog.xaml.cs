/*
 * Shows the options step for a PDF export or print, built from a PdfExportDialogRequest and
 * returning a PdfExportDialogResult. The constructor fills the view and row-scope lists and loads
 * the request's initial options through Apply before the XAML is loaded. The bound properties then
 * hold each choice, with enum choices kept as their member-name strings. On OK, Collect parses
 * those strings back into a PdfExportOptions, and the result pairs it with the chosen view and row
 * scope. The nested creator shows the dialog over the main window and returns that result, or null
 * when the dialog isn't accepted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using PelteRa.Export.Pdf;
using PelteRa.Export.Pdf.StructuredDocuments;
using PelteRa.Services.Configuration;
using PelteRa.ViewModels.Export;
using Utilities.DotNet.Services;
using Utilities.DotNet.WPF.Controls;

namespace PelteRa.Dialogs
{
	/// <summary>
	/// The options step of "Export as PDF" (and "Print"): the content rendering choices (Layout / page /
	/// fonts / watermark) plus the source view and the rows to use. It shows first; the preview (and
	/// export) then happen in the next step.
	/// </summary>
	public partial class PdfExportOptionsDialog : DialogBase, INotifyPropertyChanged
	{
		// ------------------------------------------------------------------------------------------
		//	Nested type: PdfExportOptionsDialogCreator
		// ------------------------------------------------------------------------------------------

		/// <summary>
		/// The <see cref="PdfExportOptionsDialog"/> creator.
		/// </summary>
		private sealed class PdfExportOptionsDialogCreator : AutoRegisteredGlobalService<IPdfExportOptionsDialogCreator>, IPdfExportOptionsDialogCreator
		{
			public PdfExportDialogResult ShowDialog(PdfExportDialogRequest request)
			{
				var dialog = new PdfExportOptionsDialog(Application.Current.MainWindow, request);
				// A false or null dialog result, such as a cancel or a closed window, yields null
				// instead of Result.
				return dialog.ShowDialog() == true ? dialog.Result : null;
			}
		}
		// ------------------------------------------------------------------------------------------
		//	Constructor
		// ------------------------------------------------------------------------------------------

		internal PdfExportOptionsDialog(
			Window owner,
			PdfExportDialogRequest request) : base(owner)
		{
			m_request = request;

			DialogTitle = (request.ForPrint ? "Print" : "Export as PDF") + " — " + request.DocumentTitle;
			Description = request.ForPrint
				? "Choose how the document is laid out; the preview opens next, where you can print or save it."
				: "Choose how the document is laid out; the file location is asked next.";
			OkCaption = request.ForPrint ? "Preview" : "Export…";

			// The CURRENT_LAYOUT entry always comes first, and request view names that are null,
			// empty or whitespace are dropped; for example { "A", " ", "B" } gives { "Current
			// layout", "A", "B" }.
			var viewChoices = new List<string> { CURRENT_LAYOUT };
			viewChoices.AddRange(request.ViewNames.Where(n => !string.IsNullOrWhiteSpace(n)));
			ViewChoices = viewChoices;
			// The active view is preselected only if it survived that filter; a null, blank or
			// unknown name falls back to CURRENT_LAYOUT.
			m_selectedView = (request.ActiveViewName != null && viewChoices.Contains(request.ActiveViewName))
				? request.ActiveViewName
				: CURRENT_LAYOUT;

			RowScopeChoices = request.RowScope.Choices;
			// First throws if no choice has the request's initial scope, so RowScope.Choices must
			// contain an entry whose Scope equals RowScope.Initial.
			m_selectedRowScope = RowScopeChoices.First(c => c.Scope == request.RowScope.Initial);

			// Apply writes the backing fields directly, and nothing is bound yet, so its
			// notifications reach no one; the XAML reads the values once DataContext is set below.
			Apply(request.Initial);

			InitializeComponent();
			DataContext = this;
		}

		#region PdfExportOptionsDialog implementation

		/// <inheritdoc />
		protected override bool OnOkClick()
		{
			// The CURRENT_LAYOUT entry becomes a null view name, so the result never carries that
			// display text as a view.
			Result = new PdfExportDialogResult(
				Collect(),
				SelectedView == CURRENT_LAYOUT ? null : SelectedView,
				SelectedRowScope.Scope);
			return true;
		}

		/// <summary>
		/// Applies the options onto the controls.
		/// </summary>
		private void Apply(PdfExportOptions options)
		{
			// The options are normalized before they are shown, the same step Collect applies when
			// it builds the result.
			options = options.Normalized();

			// ToString gives the enum member name, which matches the nameof-built entries of the
			// choice lists; for example EPdfLayout.Table becomes "Table".
			m_selectedLayout = options.Layout.ToString();
			m_selectedOrientation = options.Orientation.ToString();
			m_selectedPageSize = options.PageSize.ToString();
			m_bodyFontSize = options.BodyFontSize;
			m_includeCover = options.IncludeCover;
			m_includeToc = options.IncludeTableOfContents;
			m_fillPageWidth = options.FillPageWidth;
			m_watermark = options.WatermarkWhenNotApproved;
			m_zebra = options.ZebraRows;
			m_traceLinks = options.IncludeTraceLinks;
			// The fields bypass the setters, so every bound property is announced here. This
			// refreshes the controls when Reset defaults calls Apply after the dialog is shown.
			// The view and row scope are not touched.
			foreach ( var name in new[] { nameof(SelectedLayout), nameof(SelectedOrientation), nameof(SelectedPageSize),
				nameof(BodyFontSize), nameof(IncludeCover), nameof(IncludeTableOfContents), nameof(FillPageWidth),
				nameof(WatermarkWhenNotApproved), nameof(ZebraRows), nameof(IncludeTraceLinks) })
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
			}
		}

		/// <summary>
		/// Collects the options from the controls.
		/// </summary>
		private PdfExportOptions Collect()
		{
			// Each string is parsed back with Enum.TryParse, and an unparsable or null selection
			// falls back to Automatic, Automatic or A4. The result is normalized as in Apply.
			return new PdfExportOptions
			{
				Layout = Enum.TryParse(SelectedLayout, out EPdfLayout layout) ? layout : EPdfLayout.Automatic,
				Orientation = Enum.TryParse(SelectedOrientation, out EPdfOrientation orientation) ? orientation : EPdfOrientation.Automatic,
				PageSize = Enum.TryParse(SelectedPageSize, out EPdfPageSize pageSize) ? pageSize : EPdfPageSize.A4,
				BodyFontSize = BodyFontSize,
				IncludeCover = IncludeCover,
				IncludeTableOfContents = IncludeTableOfContents,
				FillPageWidth = FillPageWidth,
				WatermarkWhenNotApproved = WatermarkWhenNotApproved,
				ZebraRows = ZebraRows,
				IncludeTraceLinks = IncludeTraceLinks
			}.Normalized();
		}
		#endregion

		#region Event handlers

		/// <summary>
		/// Resets only the rendering options; the selected view and row scope keep their current
		/// values.
		/// </summary>
		private void OnResetDefaults(object sender, RoutedEventArgs e)
		{
			Apply(PdfExportOptions.Default);
		}
		#endregion

		#region XAML Bound Properties

		public event PropertyChangedEventHandler PropertyChanged;

		public string DialogTitle { get; }

		public string Description { get; }

		public string OkCaption { get; }

		/// <summary>
		/// Display text for "no specific view"; it leads ViewChoices and maps to a null view name
		/// in the result.
		/// </summary>
		private const string CURRENT_LAYOUT = "Current layout";

		private readonly PdfExportDialogRequest m_request;

		/// <summary>
		/// Built with nameof so that each entry parses back into EPdfLayout in Collect.
		/// </summary>
		public IReadOnlyList<string> LayoutChoices { get; } = new[]
		{
			nameof(EPdfLayout.Automatic),
			nameof(EPdfLayout.Table),
			nameof(EPdfLayout.Report)
		};

		/// <summary>
		/// This initializer and those below are replaced by Apply(request.Initial) in the
		/// constructor.
		/// </summary>
		private string m_selectedLayout = nameof(EPdfLayout.Automatic);
		public string SelectedLayout
		{
			get
			{
				return m_selectedLayout;
			}
			set
			{
				if ( string.Equals(m_selectedLayout, value, StringComparison.Ordinal) )
					return;
				// Set raises PropertyChanged with this property's name, which CallerMemberName
				// supplies.
				Set(ref m_selectedLayout, value);
			}
		}

		public IReadOnlyList<string> OrientationChoices { get; } = new[]
		{
			nameof(EPdfOrientation.Automatic),
			nameof(EPdfOrientation.Portrait),
			nameof(EPdfOrientation.Landscape)
		};

		private string m_selectedOrientation = nameof(EPdfOrientation.Automatic);
		public string SelectedOrientation
		{
			get
			{
				return m_selectedOrientation;
			}
			set
			{
				if ( string.Equals(m_selectedOrientation, value, StringComparison.Ordinal) )
					return;
				Set(ref m_selectedOrientation, value);
			}
		}

		public IReadOnlyList<string> PageSizeChoices { get; } = new[]
		{
			nameof(EPdfPageSize.A4),
			nameof(EPdfPageSize.Letter)
		};

		private string m_selectedPageSize = nameof(EPdfPageSize.A4);
		public string SelectedPageSize
		{
			get
			{
				return m_selectedPageSize;
			}
			set
			{
				if ( string.Equals(m_selectedPageSize, value, StringComparison.Ordinal) )
					return;
				Set(ref m_selectedPageSize, value);
			}
		}

		private double m_bodyFontSize = 9;
		public double BodyFontSize
		{
			get
			{
				return m_bodyFontSize;
			}
			set
			{
				// The comparison is exact, so any different size, however small the difference, is
				// stored and announced.
				if ( m_bodyFontSize == value )
					return;
				Set(ref m_bodyFontSize, value);
			}
		}

		private bool m_includeCover = true;
		public bool IncludeCover
		{
			get
			{
				return m_includeCover;
			}
			set
			{
				if ( m_includeCover == value )
					return;
				Set(ref m_includeCover, value);
			}
		}

		private bool m_includeToc = true;
		public bool IncludeTableOfContents
		{
			get
			{
				return m_includeToc;
			}
			set
			{
				if ( m_includeToc == value )
					return;
				Set(ref m_includeToc, value);
			}
		}

		private bool m_fillPageWidth = true;
		public bool FillPageWidth
		{
			get
			{
				return m_fillPageWidth;
			}
			set
			{
				if ( m_fillPageWidth == value )
					return;
				Set(ref m_fillPageWidth, value);
			}
		}

		private bool m_watermark = true;
		public bool WatermarkWhenNotApproved
		{
			get
			{
				return m_watermark;
			}
			set
			{
				if ( m_watermark == value )
					return;
				Set(ref m_watermark, value);
			}
		}

		private bool m_zebra;
		public bool ZebraRows
		{
			get
			{
				return m_zebra;
			}
			set
			{
				if ( m_zebra == value )
					return;
				Set(ref m_zebra, value);
			}
		}

		private bool m_traceLinks;
		public bool IncludeTraceLinks
		{
			get
			{
				return m_traceLinks;
			}
			set
			{
				if ( m_traceLinks == value )
					return;
				Set(ref m_traceLinks, value);
			}
		}

		public IReadOnlyList<string> ViewChoices { get; }

		private string m_selectedView;
		public string SelectedView
		{
			get
			{
				return m_selectedView;
			}
			set
			{
				if ( string.Equals(m_selectedView, value, StringComparison.Ordinal) )
					return;
				Set(ref m_selectedView, value);
			}
		}

		public IReadOnlyList<ExportRowScopeChoice> RowScopeChoices { get; }

		/// <summary>
		/// Holds one of the RowScopeChoices instances; the constructor picks the one whose Scope
		/// equals the request's initial scope.
		/// </summary>
		private ExportRowScopeChoice m_selectedRowScope;
		public ExportRowScopeChoice SelectedRowScope
		{
			get
			{
				return m_selectedRowScope;
			}
			set
			{
				if ( m_selectedRowScope == value )
					return;
				Set(ref m_selectedRowScope, value);
			}
		}

		/// <summary>
		/// Null until OK is clicked, when OnOkClick sets it.
		/// </summary>
		public PdfExportDialogResult Result { get; private set; }
		#endregion

		/// <summary>
		/// Sets the backing field and notifies when the value changes.
		/// </summary>
		private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
		{
			// Uses the type's default equality, so assigning an equal value raises no
			// notification.
			if ( EqualityComparer<T>.Default.Equals(field, value) )
				return;
			field = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}
	}
}
