/*
 * A WPF user control that turns MigraDoc DDL, or a document built in code, into page images inside
 * a document viewer and can save the matching PDF. SetDdl parses the text and passes the result to
 * SetDocument. SetDocument lays the document out, renders it once to PDF bytes, rasterizes each
 * page with PDFium and wraps each image in a FixedPage of the viewer's FixedDocument. The save
 * command writes those stored bytes unchanged. Setting Message triggers a show-then-hide animation
 * through the control's own PropertyChanged handler.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.IO;
using MigraDocCore.Rendering;
using System.IO;
using System.Windows.Media.Imaging;
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;
using PdfSharpCore.Drawing;
using PdfSharpCore.Fonts;
using Utilities.DotNet.Observables;
using Utilities.DotNet.WPF.Commands; 


namespace PelteRa.Export
{
    /// <summary>
    /// Interaction logic for MigraDocViewer
    /// </summary>
    public partial class MigraDocViewer : UserControl, INotifyPropertyChangedEx
    {
        #region Member Variables

        private String m_documentTitle = "Print";
        private Boolean m_showBorders = true;
        private String m_message = "Dialog Message";
        private String m_documentDdl = Constants.EmptyDocumentDdl;
        /// <summary>
        /// Holds the PDF from the last SetDocument call that produced pages and stays empty until
        /// then. A later document with no pages leaves the earlier bytes in place.
        /// </summary>
        private Byte[] m_pdfBytes = [];

        #endregion // Member Variables

        #region Properties

        public IDelegateCommand SaveAsPdfCommand { get; }

        public String DocumentTitle
        {
            get => this.m_documentTitle;
            set => this.SetProperty(ref this.m_documentTitle, value);
        }

        public Boolean ShowBorders
        {
            get => this.m_showBorders;
            set => this.SetProperty(ref this.m_showBorders, value);
        }

        public String Message
        {
            get => this.m_message;
            set => this.SetProperty(ref this.m_message, value);
        }

        /// <summary>
        /// Starts as the parsed empty template, so the property is non-null before any SetDdl call.
        /// </summary>
        public Document MigraDocDocument { get; private set; } = DdlReader.DocumentFromString(Constants.EmptyDocumentDdl);

        public String DocumentDdl
        {
            get => this.m_documentDdl;
            private set => this.SetProperty(ref this.m_documentDdl, value);
        }

        public DocumentRenderer MigraDocRenderer { get; private set; }

        #endregion // Properties

        #region Events

        public event PropertyChangedExEventHandler PropertyChangedEx;
        public event PropertyChangedEventHandler  PropertyChanged;

        /// <summary>
        /// Raises events only when Equals reports a difference, so assigning the same value again
        /// is silent. Because of this, OnSaveAsPdf clears Message before setting it.
        /// </summary>
        protected void SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] String propertyName = "")
        {
            if (!Equals(field, value))
            {
                var oldValue = field;
                field = value;
                this.OnPropertyChanged(oldValue, value, propertyName);
            }
        }

        /// <summary>
        /// PropertyChangedEx carries the old and new values and is raised before the plain
        /// PropertyChanged event.
        /// </summary>
        protected void OnPropertyChanged<T>(T oldValue, T newValue, [System.Runtime.CompilerServices.CallerMemberName] String propertyName = "")
        {
            // Invoke the PropertyChangedEx event.
            PropertyChangedEx?.Invoke(this, new PropertyChangedExEventArgs<T>(propertyName, oldValue, newValue));
            // Invoke the PropertyChanged event.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion // Events

        #region Constructors

        public MigraDocViewer()
        {
            this.InitializeComponent();

            // NaN size means automatic sizing, so the parent layout decides the control's size.
            base.Width  = Double.NaN;
            base.Height = Double.NaN;

            // Commands.
            this.SaveAsPdfCommand = new DelegateCommand(this.OnSaveAsPdf);

            // Event subscriptions.
            this.PropertyChanged += this.OnPropertyChanged;

            this.DataContext      = this;

            // Set the viewer to only ever display 1 page at a time, also set 
            // the document zoom to Fit To Maximum Pages.
            this.m_baseViewer.MaxPagesAcross = 1;
            this.m_baseViewer.FitToMaxPagesAcross();

            // Forces an arrow cursor while a mouse button is held over the viewer and removes the
            // override when the button is released.
            this.m_baseViewer.PreviewMouseUp          += this.DocumentViewerPreviewMouseUp;
            this.m_baseViewer.PreviewMouseDown        += this.DocumentViewerPreviewMouseDown;
        }

        #endregion // Constructors

        #region Methods

        private void OnPropertyChanged(Object sender, PropertyChangedEventArgs e)
        {
            // Only a non-empty Message starts the animation; the empty assignment used as a reset
            // does nothing here.
            if (e.PropertyName == "Message" && this.Message != String.Empty)
            {
                var showMessageAnimation = (Storyboard)base.FindResource("ShowMessageAnimation");
                // After the show animation completes, the message stays visible for 15 seconds
                // before the hide animation runs on the same border.
                showMessageAnimation.Completed += async (s, ev) =>
                {
                    // Wait 15 seconds.
                    await Task.Delay(15000);
                    var hideMessageAnimation = (Storyboard)base.FindResource("HideMessageAnimation");
                    hideMessageAnimation.Begin(this.m_borderModalMessage);
                };
                showMessageAnimation.Begin(this.m_borderModalMessage);
            }
        }

        /// <summary>
        /// Asks for a target file named after DocumentTitle, writes the stored PDF bytes there and
        /// reports either the saved path or the exception text through Message.
        /// </summary>
        private async void OnSaveAsPdf()
        {
            var saveDialog = new SaveFileDialog 
            {
                Filter          = "PDF files (*.pdf)|*.pdf",
                Title           = "Save as PDF",
                OverwritePrompt = true,
                FileName        = this.DocumentTitle,
                AddExtension    = true
            };

            if (saveDialog.ShowDialog() != true)
            {
                return;
            }

            // The saved file is the PDF the pages on screen were drawn from.
            try
            {
                await this.SavePdfDocumentAsync(saveDialog.FileName);
            }
            catch (Exception ex)
            {
                // Clearing Message first makes the next assignment a real change even when the
                // text repeats, so the animation plays again.
                this.Message = String.Empty;
                this.Message = $"Document could not be saved: {ex.Message}";
                return;
            }
            this.Message = String.Empty;
            this.Message = $"Document saved as {saveDialog.FileName}";
        }

        private async Task SavePdfDocumentAsync(String filePath)
        {
            await File.WriteAllBytesAsync(filePath, this.m_pdfBytes);
        }

        /// <summary>
        /// Gives a 1-based page's size in WPF units from the renderer's page info, with the raw
        /// XUnit sizes as out values. Without a renderer or page info, it returns Size.Empty and
        /// zeros.
        /// </summary>
        private Size GetSizeOfPage(Int32 page, out XUnit width, out XUnit height)
        {
            if (this.MigraDocRenderer == null)
            {
                width = height = 0;
                return Size.Empty;
            }

            var pageInfo = this.MigraDocRenderer.FormattedDocument?.GetPageInfo(page);
            if (pageInfo == null)
            {
                width = height = 0;
                return Size.Empty;
            }

            width = pageInfo.Width;
            height = pageInfo.Height;
            // Presentation converts points to 1/96-inch units; for example, a 595 pt A4 width
            // becomes about 793.
            return new Size(width.Presentation, height.Presentation);
        }

        private void DocumentViewerPreviewMouseDown(Object sender, MouseButtonEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Arrow;
        }

        private void DocumentViewerPreviewMouseUp(Object sender, MouseButtonEventArgs e)
        {
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Null or whitespace input falls back to the empty template, and DocumentDdl stores the
        /// text that was actually parsed.
        /// </summary>
        public void SetDdl(String ddl)
        {
            if (String.IsNullOrWhiteSpace(ddl))
            {
                ddl = Constants.EmptyDocumentDdl;
            }
                
            this.DocumentDdl = ddl;

            this.SetDocument(DdlReader.DocumentFromString(this.DocumentDdl));
        }

        /// <summary>
        /// Shows a document built in code as it is, without writing it to DDL and reading it back.
        /// </summary>
        public void SetDocument(Document document)
        {
            this.MigraDocDocument = document;
            this.MigraDocRenderer = new DocumentRenderer(this.MigraDocDocument);
            // Set before layout, which already measures text in the named fonts.
            GlobalFontSettings.FontResolver = ExportFontResolver.Instance;
            this.MigraDocRenderer.PrepareDocument();

            var nPages= this.MigraDocRenderer.FormattedDocument?.PageCount ?? 0;
            // With no pages, the method returns before rendering, so the viewer keeps its previous
            // pages and the PDF bytes are not replaced.
            if (nPages == 0)
            {
                return;
            }

            // PdfSharpCore draws to PDF pages only, so the document is rendered to PDF once and
            // each page is shown as its PDFium image at presentation size (96 dpi).
            var pdfRenderer = new PdfDocumentRenderer(true) { Document = this.MigraDocDocument, DocumentRenderer = this.MigraDocRenderer };
            pdfRenderer.RenderDocument();
            using (var stream = new MemoryStream())
            {
                // Passing false keeps the memory stream open so that ToArray can read it
                // afterwards.
                pdfRenderer.PdfDocument.Save(stream, false);
                this.m_pdfBytes = stream.ToArray();
            }
            using IDocReader pdfReader = DocLib.Instance.GetDocReader(this.m_pdfBytes, new PageDimensions(96.0 / 72.0));

            // The first page's size becomes the paginator's default page size, and each page below
            // sets its own size.
            var size = this.GetSizeOfPage(1, out _, out _);
            var fixedDoc = new FixedDocument { DocumentPaginator = { PageSize = size } };

            for (var page = 1; page <= nPages; page++)
            {
                size = this.GetSizeOfPage(page, out XUnit width, out XUnit height);

                var drawingVisual = new DrawingVisual();
                DrawingContext context = drawingVisual.RenderOpen();

                // PDFium pages are 0-based while the formatted document counts from 1, so page 1
                // reads index 0. The reader's 96/72 scale makes its pixel size match the
                // presentation size of the rectangle.
                context.DrawImage(PageImage(pdfReader, page - 1), new Rect(size));

                context.Close();

                PageContent pageContent = new PageContent 
                    { Width = size.Width, Height = size.Height };

                var fixedPage = new FixedPage
                {
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(254, 254, 254))
                };

                // Turning off hit testing lets mouse input pass through the page image to the
                // viewer.
                UIElement pagePresenter = new DrawingVisualPresenter(drawingVisual) { IsHitTestVisible = false };

                FixedPage.SetLeft(pagePresenter, 0);
                FixedPage.SetTop(pagePresenter, 0);

                fixedPage.Width = size.Width;
                fixedPage.Height = size.Height;
                fixedPage.Children.Add(pagePresenter);

                // The size must be specified.
                fixedPage.Measure(size);
                fixedPage.Arrange(new Rect(new Point(0, 0), size));
                fixedPage.UpdateLayout();

                // Add Page to PageContent:
                ((IAddChild)pageContent).AddChild(fixedPage);
                // The viewer is given the same FixedDocument after each page is added.
                fixedDoc.Pages.Add(pageContent);

                // Assign the viewer a fixed document.
                this.m_baseViewer.Document = fixedDoc;
            }
        }

        /// <summary>
        /// Copies PDFium's raw BGRA pixels into a 96-dpi bitmap. The stride is width × 4 because
        /// each pixel takes four bytes.
        /// </summary>
        private static BitmapSource PageImage(IDocReader pdfReader, Int32 pageIndex)
        {
            using IPageReader pageReader = pdfReader.GetPageReader(pageIndex);
            Int32 width = pageReader.GetPageWidth();
            return BitmapSource.Create(width, pageReader.GetPageHeight(), 96, 96, PixelFormats.Bgra32, null, pageReader.GetImage(), width * 4);
        }

        #endregion // Methods

        /// <summary>
        /// Hosts one DrawingVisual as its only visual child, so that a drawing made outside the
        /// visual tree can be placed on a FixedPage.
        /// </summary>
        public class DrawingVisualPresenter : FrameworkElement
        {
            private readonly DrawingVisual _visual;

            public DrawingVisualPresenter(DrawingVisual visual)
            {
                this._visual = visual;
            }

            protected override Int32 VisualChildrenCount => 1;

            protected override Visual GetVisualChild(Int32 index)
            {
                // Index 0 is the only valid index, matching a VisualChildrenCount of 1.
                if (index != 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(index));
                }

                return this._visual;
            }
        }
    }
}
