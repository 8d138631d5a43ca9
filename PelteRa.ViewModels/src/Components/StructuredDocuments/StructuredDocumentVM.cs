using System;
using System.ComponentModel;
using System.Threading.Tasks;

using PelteRa.Models.Common.Documents;
using PelteRa.Models.Common.Identification;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Issues;
using PelteRa.Models.UserSettings;
using PelteRa.ViewModels.Common.EditionContexts;
using PelteRa.ViewModels.Components.StructuredDocuments.Configuration;
using PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor;
using PelteRa.ViewModels.Export;
using PelteRa.ViewModels.Services.Documents;
using PelteRa.ViewModels.Workspace;

using Utilities.DotNet;
using Utilities.DotNet.Services;
using Utilities.DotNet.WPF;

namespace PelteRa.ViewModels.Components.StructuredDocuments;

/// <summary>View model representing a structured document.</summary>
/// <seealso cref="DocumentPaneVM"/>
/// <seealso cref="IEditionContextContainer"/>
/// <seealso cref="IDocumentWithConfigurationPaneVM"/>
/// <seealso cref="IExportableAsPdf"/>
/// <seealso cref="IExportableAsExcel"/>
/// <seealso cref="IPrintable"/>
public sealed partial class StructuredDocumentVM : DocumentPaneVM, IEditionContextContainer, IDocumentWithConfigurationPaneVM, IExportableAsPdf, IExportableAsExcel, IPrintable
{
    private ISubView m_activeSubView;
    private SignaturePageVM m_signaturePage;

    private readonly IStructuredDocument m_modelDocument;

    private readonly bool m_isEditingEnabled;

    /// <summary>Tabular editor belonging to this structured document view model.</summary>
    private readonly StructuredDocumentTabularEditorVM m_tabularEditor;

    /// <summary>Configuration belonging to this structured document view model.</summary>
    private readonly StructuredDocumentConfigVM m_config;

    /// <inheritdoc/>
    /// <remarks>Uses its document's identifier.</remarks>
    public override string ContentId => Document.UniqueId.ToString();

    /// <summary>Initializes a new instance of the <see cref="StructuredDocumentVM"/> class.</summary>
    /// <param name="model">The structured document.</param>
    /// <param name="workspace">The workspace.</param>
    private StructuredDocumentVM(IStructuredDocument model, WorkspaceVM workspace)
        : base(model, workspace)
    {
        // Kept as the concrete model so saving can call the document's own Save and SaveAsync; the
        // base class receives the same object.
        m_modelDocument = model;
        // Read once at construction, so a later change to the feature flag does not affect an open
        // document.
        m_isEditingEnabled = workspace.FeatureManager.IsStructuredDocumentEditingEnabled;

        // Settings are looked up by the document's identifier; with no project user settings, null
        // is passed on to the editor.
        m_tabularEditor = StructuredDocumentTabularEditorVM.Create(m_modelDocument, this, workspace.ProjectUserSettings?.GetStructuredDocumentSettings(model.UniqueId));
        m_config = StructuredDocumentConfigVM.Create(m_modelDocument, this);

        // Both sub-views forward through one handler, so this document raises HighestIssueSeverity
        // and SelectedItem whenever either of them does.
        m_tabularEditor.PropertyChanged += OnEditionContextPropertyChangedEvent;
        m_config.PropertyChanged += OnEditionContextPropertyChangedEvent;

        // The tabular editor is the sub-view shown first; the configuration only becomes active
        // through BringIntoView or ShowConfiguration.
        ActiveSubView = m_tabularEditor;
    }

    /// <summary>Gets the active sub-view of this structured document.</summary>
    public ISubView ActiveSubView
    {
        get => m_activeSubView;
        private set
        {
            // Setting the same sub-view again raises no change notification.
            if (Equals(m_activeSubView, value))
                return;

            m_activeSubView = value;
            OnPropertyChanged(nameof(ActiveSubView));
        }
    }

    /// <inheritdoc />
    public override EIssueSeverity? HighestIssueSeverity => EditionContextHelper.GetHighestIssueSeverity(m_tabularEditor, m_config);

    /// <inheritdoc />
    /// <remarks>True if editing is enabled for this document.</remarks>
    public override bool ShowTextEditingToolbar => IsEditingEnabled;

    /// <inheritdoc />
    public override bool IsEditingEnabled => m_isEditingEnabled;

    /// <summary>Gets the signature page belonging to this document. Null if the document doesn't have one.</summary>
    public SignaturePageVM SignaturePage
    {
        get => m_signaturePage;
        internal set
        {
            if (Equals(m_signaturePage, value))
                return;

            // HasSignaturePage is derived from this field, so it is notified together with
            // SignaturePage.
            m_signaturePage = value;
            OnPropertyChanged(nameof(HasSignaturePage));
            OnPropertyChanged(nameof(SignaturePage));
        }
    }

    /// <summary>Gets a value that indicates whether this document has a signature page.</summary>
    public bool HasSignaturePage => SignaturePage != null;

    /// <inheritdoc cref="StructuredDocumentTabularEditorVM.SelectedItem" />
    internal StructuredDocumentItemVM SelectedItem => m_tabularEditor.SelectedItem;

    /// <inheritdoc />
    public override void OnActivate()
    {
        ActiveSubView.OnActivate();
    }

    /// <inheritdoc />
    /// <remarks>
    ///     <para>
    ///     Brings this view model into view if the traverser has no current component, otherwise:
    ///     </para>
    ///     <list type="bullet">
    ///         <item>Calls its configuration's <see cref="StructuredDocumentConfigVM.BringIntoView(PathIdTraverser)"/> method.</item>
    ///         <item>Calls its tabular editor's <see cref="StructuredDocumentTabularEditorVM.BringIntoView(PathIdTraverser)"/> method if the configuration did not handle it.</item>
    ///     </list>
    /// </remarks>
    public override bool BringIntoView(PathIdTraverser traverser)
    {
        // With no path component left, the target is the document as a whole, so only the document
        // pane is brought into view.
        if (!traverser.CurrentComponent.HasValue)
        {
            Workspace.BringIntoView(this);
            return true;
        }

        // The configuration gets the first chance to resolve the path; the tabular editor is tried
        // only when it declines.
        if (m_config.BringIntoView(traverser))
            return true;

        // The editor's result is ignored and true is returned anyway, so this document always
        // claims the path once it has a component.
        _ = m_tabularEditor.BringIntoView(traverser);
        return true;
    }

    /// <inheritdoc />
    public void BringIntoView(IEditionContext child)
    {
        Workspace.BringIntoView(this);
        // Only the tabular editor and the configuration are passed here, and both are used as
        // sub-views; any other edition context would fail this cast.
        ActiveSubView = (ISubView)child;
        ActiveSubView.OnActivate();
    }

    /// <inheritdoc cref="IDocumentWithConfigurationPaneVM.ShowConfiguration"/>
    public void ShowConfiguration()
    {
        BringIntoView(m_config);
    }

    /// <inheritdoc />
    public void ExportAsPdf()
    {
        m_tabularEditor.ExportAsPdf(Workspace.CurrentProject);
    }

    /// <inheritdoc />
    public void ExportAsExcel()
    {
        m_tabularEditor.ExportAsExcel();
    }

    /// <inheritdoc />
    public void Print()
    {
        m_tabularEditor.Print(Workspace.CurrentProject);
    }

    /// <inheritdoc cref="StructuredDocumentTabularEditorVM.TrySelectItem"/>
    public bool TrySelectItem(Guid itemId)
    {
        // The editor is brought into view only when the item was found, so a failed lookup leaves
        // the current sub-view unchanged.
        if (!m_tabularEditor.TrySelectItem(itemId))
            return false;

        BringIntoView(m_tabularEditor);
        return true;
    }

    /// <inheritdoc cref="StructuredDocumentTabularEditorVM.RecomputeComputedValues"/>
    public int RecomputeComputedValues()
    {
        return m_tabularEditor.RecomputeComputedValues();
    }

    /// <inheritdoc/>
    internal override void Save()
    {
        // With editing disabled, Save returns without writing anything or reporting it.
        if (!IsEditingEnabled)
            return;

        // Only Error blocks saving; warnings and lower severities still save.
        if (HighestIssueSeverity is EIssueSeverity.Error)
        {
            _ = System.Windows.MessageBox.Show("The document contains errors.\n\nPlease correct them before saving.", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return;
        }

        m_modelDocument.Save();
        OnSave();
    }

    /// <inheritdoc/>
    internal override async Task SaveAsync()
    {
        // Unlike Save, this path does not check IsEditingEnabled.
        if (HighestIssueSeverity is EIssueSeverity.Error)
        {
            _ = System.Windows.MessageBox.Show("The document contains errors.\n\nPlease correct them before saving.", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return;
        }

        // OnSave runs only after the model has finished saving; if the save throws, it is not
        // reached.
        await m_modelDocument.SaveAsync();
        OnSave();
    }

    internal void ShowEditor()
    {
        BringIntoView(m_tabularEditor);
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        // Handlers are detached whether or not disposing is true, so the sub-views keep no
        // reference back to this document.
        if (m_tabularEditor != null)
            m_tabularEditor.PropertyChanged -= OnEditionContextPropertyChangedEvent;

        if (m_config != null)
            m_config.PropertyChanged -= OnEditionContextPropertyChangedEvent;

        if (disposing)
        {
            // The sub-views are disposed only on explicit disposal, after their handlers have been
            // removed.
            m_tabularEditor.Dispose();
            m_config.Dispose();
        }

        base.Dispose(disposing);
    }

    private void OnEditionContextPropertyChangedEvent(object sender, PropertyChangedEventArgs e)
    {
        // Only these two property names are forwarded; other changes in the sub-views are not
        // re-raised here.
        if (e.PropertyName == nameof(HighestIssueSeverity))
            OnPropertyChanged(nameof(HighestIssueSeverity));

        if (e.PropertyName == nameof(SelectedItem))
            OnPropertyChanged(nameof(SelectedItem));
    }

    /// <summary>
    /// Registers itself as the global editor provider for structured documents; this is the only
    /// place the private constructor is called.
    /// </summary>
    private sealed class EditorService : AutoRegisteredGlobalService<IDocumentEditorProvider<IStructuredDocument>>, IDocumentEditorProvider<IStructuredDocument>
    {
        public DocumentPaneVM CreateDocumentEditor(IStructuredDocument document, WorkspaceVM workspace)
        {
            return new StructuredDocumentVM(document, workspace);
        }
    }
}
