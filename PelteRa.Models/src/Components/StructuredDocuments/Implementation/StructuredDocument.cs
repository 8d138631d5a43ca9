/*
 * Keeps a document as an observable list of items plus a configuration, and stores both in an XML
 * file under a root element that carries a scheme version. New documents are built from the base
 * configuration or from a template and are saved at once. Existing files go through Load or
 * LoadAsync, which check the root element and then call LoadFrom. LoadFrom checks the version,
 * reads the configuration, builds the document (whose constructor loads the items) and only then
 * backfills auto IDs. Saving builds a fresh XDocument through DoSaveTo and writes it to the file
 * before raising OnSaved. Adding an item attaches its relations, and removing one detaches them.
 */
using PelteRa.Models.Common.Documents;
using PelteRa.Models.Common.Documents.Implementation;
using PelteRa.Models.Common.Identification;
using PelteRa.Models.Components.StructuredDocuments.Items;
using PelteRa.Models.Components.StructuredDocuments.Items.Implementation;
using PelteRa.Models.I18N;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using PelteRa.Models.Projects;
using Utilities.DotNet;
using Utilities.DotNet.Collections.Observables;
using Utilities.DotNet.Exceptions;
using Utilities.DotNet.Files;
using Utilities.DotNet.XML;

namespace PelteRa.Models.Components.StructuredDocuments.Implementation;

internal sealed class StructuredDocument : Document<IStructuredDocumentConfig>, IStructuredDocument
{
    public const string                                                                                                FILE_EXTENSION = ".strdoc";
    private const  string                                                                                              TAGNAME                 = "StructuredDocument";
    private const  string                                                                                              CONFIGURATION_TAGNAME   = "Configuration";
    private const  string                                                                                              ITEM_TAGNAME            = "Item";
    /// <summary>
    /// Written on every save and template; on load a larger value is rejected, while a missing
    /// attribute reads as 0 and is accepted.
    /// </summary>
    private const  string                                                                                              SCHEME_VERSION_ATTRNAME = "scheme-version";
    private const  int                                                                                                 SCHEME_VERSION          = 1;
    private const  string                                                                                              OBJECT_TYPE_ID          = "SD";
    /// <summary>
    /// Holds the outcome of the last auto-ID backfill; it is set only by LoadFrom, so documents
    /// built by CreateNew or CreateFromTemplate keep Empty.
    /// </summary>
    private        AutoIdBackfillResult                                                                                m_autoIdBackfill        = AutoIdBackfillResult.Empty;
    private readonly ObservableList<StructuredDocumentItem>                                                            m_items = new();
    public IObservableReadOnlyList<IStructuredDocumentItem>  Items    => m_items;
    /// <summary>
    /// The document is the top of the container chain, so it has no parent.
    /// </summary>
    public IStructuredDocumentItemContainer                  Parent   => null;
    public IStructuredDocumentConfig                         Configuration => Type;
    IStructuredDocument                               IStructuredDocumentItemContainer.Document => this;

    private StructuredDocument( StructuredDocumentConfig config, IFile file ) : base( config, file )
    {
        // Links the configuration to this document as its ID context.
        config.IdContext = this;
    }

    private StructuredDocument( XElement sourceElement, StructuredDocumentConfig config, IFile file ) : base( sourceElement, config, file )
    {
        // Set before DoLoadFrom, so the configuration already points at this document while the
        // items are loaded.
        config.IdContext = this;
        DoLoadFrom( sourceElement );
    }

    private static StructuredDocument LoadFrom( XElement element, IFile file )
    {
        // Example: no attribute gives 0 and loading goes on; scheme-version="2" gives 2, which is
        // greater than 1, so it throws.
        int schemeVersion = element.OptionalAttributeInt( SCHEME_VERSION_ATTRNAME, 0 );
        if( schemeVersion > SCHEME_VERSION )
            throw new XmlFileProcessingException( LibraryLocalizer.Localize( $"Unsupported document scheme version '{schemeVersion}'" ), element );

        XElement configElement = element.MandatoryUniqueElement( CONFIGURATION_TAGNAME );
        // The configuration is read before the document exists, because the constructor takes it
        // and loads the items itself.
        StructuredDocumentConfig config = StructuredDocumentConfig.LoadFrom( configElement );

        StructuredDocument doc = new( element, config, file );
        // Runs after every Item element has been added, so the backfill sees the full item list.
        doc.AutoIdBackfill = StructuredDocumentAutoId.BackfillAndValidate( doc );
        return doc;
    }

    private void DoLoadFrom( XElement sourceElement )
    {
        base.DoLoadFrom( sourceElement );

        // Only direct children named Item are read, in file order; each goes through AddItem, so
        // its relations are attached as it arrives.
        foreach( XElement itemElement in sourceElement.Elements( ITEM_TAGNAME ) ) AddItem( StructuredDocumentItem.LoadFrom( itemElement, this ) );
    }

    internal AutoIdBackfillResult AutoIdBackfill
    {
        get => m_autoIdBackfill;
        private set
        {
            // Raises PropertyChanged only when the value really changes.
            if( m_autoIdBackfill == value ) return;
            m_autoIdBackfill = value;
            OnPropertyChanged( nameof( AutoIdBackfill ) );
        }
    }

    public override void Save()
    {
        XDocument xDoc = SaveToXml();
        // The stream is disposed before OnSaved runs, so the file is closed by the time listeners
        // are told.
        using( Stream stream = File.GetOutputStream( false ) ) xDoc.Save( stream, SaveOptions.None );
        OnSaved();
    }

    public override async Task SaveAsync()
    {
        XDocument xDoc = SaveToXml();
        // Passing CancellationToken.None means a started save cannot be cancelled.
        using( Stream stream = File.GetOutputStream( true ) ) await xDoc.SaveAsync( stream, SaveOptions.None, CancellationToken.None );
        OnSaved();
    }

    public IStructuredDocumentItem CreateItem( IStructuredDocumentItemType type )
    {
        StructuredDocumentItem item = StructuredDocumentItem.CreateNew( type, this );
        // The new item gets its auto IDs but is not placed in the list; the caller must still pass
        // it to AddItem or InsertItem.
        StructuredDocumentAutoId.AssignAutoIds( item, this );
        return item;
    }

/// <summary>
/// Adds item at the end of the list of items. This structured document becomes owner of the item.
/// </summary>
    public void AddItem( IStructuredDocumentItem item )
    {
        // The cast throws InvalidCastException for any other IStructuredDocumentItem
        // implementation; the item is in the list before its relations are attached.
        m_items.Add( (StructuredDocumentItem)item );
        item.AttachRelations();
    }

    public void InsertItem( int index, IStructuredDocumentItem item )
    {
        // Same ownership steps as AddItem, but at the given position.
        m_items.Insert( index, (StructuredDocumentItem)item );
        item.AttachRelations();
    }

/// <summary>
/// Removes item from the list of items. This structured document ceases to be owner of the item, which remains an orphan.
/// </summary>
/// <param name="item">The item to be removed</param>
    public void RemoveItem( IStructuredDocumentItem item )
    {
        // Relations are detached while the item is still in the list, the reverse of the order
        // AddItem uses.
        item.DetachRelations();
        m_items.Remove( (StructuredDocumentItem)item );
    }

    public void MoveItem( int index, IStructuredDocumentItem item )
    {
        // Only reorders the list; relations are left as they are.
        m_items.Move( (StructuredDocumentItem)item, index );
    }

    public void SaveAsTemplate( string path, string name, string description )
    {
        // The root name differs from TAGNAME, so Load rejects a template file; the template holds
        // the configuration and items but not the base document data written by base.DoSaveTo.
        XElement xTemplate = new XElement( "StructuredDocumentTemplate" );
        xTemplate.SetAttributeValue( SCHEME_VERSION_ATTRNAME, SCHEME_VERSION );
        xTemplate.SetAttributeValue( "name",                  name );
        // The description attribute is left out when it is null or empty.
        if( !string.IsNullOrEmpty( description ) ) xTemplate.SetAttributeValue( "description", description );
        SaveConfigurationTo( xTemplate );
        SaveItemsTo( xTemplate );
        path.EnsureFilePathIsAvailable();
        new XDocument( xTemplate ).Save( path );
    }

    protected override string ObjectTypeId => OBJECT_TYPE_ID;

    internal static StructuredDocument CreateNew( IFile file )
    {
        // The file is written before returning, so a newly created document exists on disk at
        // once.
        StructuredDocument document = new( StructuredDocumentHelper.LoadBaseStructuredDocumentConfig(), file );
        StructuredDocumentHelper.CreateDefaultStructuredDocumentContents( document );
        document.Save();
        return document;
    }

    internal static StructuredDocument CreateFromTemplate( IFile file, Templates.Implementation.StructuredDocumentTemplateBase template )
    {
        StructuredDocument document = new( template.LoadConfig(), file );
        template.AddSeedItems( document );
        document.Save();
        return document;
    }

    internal static StructuredDocument Load( IFile file )
    {
        using Stream stream        = file.GetInputStream( false );
        // Line info is kept so elements handed to XmlFileProcessingException can point to their
        // place in the file.
        XDocument   xDoc          = XDocument.Load( stream, LoadOptions.SetBaseUri | LoadOptions.SetLineInfo );
        XElement    rootElement    = xDoc.Root ?? throw new FileProcessingException( LibraryLocalizer.Localize( "Invalid XML file" ) );
        // Only the local name is compared, so a namespace on the root does not matter.
        if( rootElement.Name.LocalName != TAGNAME )
            throw new XmlFileProcessingException( LibraryLocalizer.Localize( $"Invalid root XML element name '{rootElement.Name}'" ), rootElement );

        return LoadFrom( rootElement, file );
    }

    internal static async Task<StructuredDocument> LoadAsync( IFile file, CancellationToken cancellationToken )
    {
        using( Stream stream = file.GetInputStream( true ) )
        {
            XDocument xDoc = await XDocument.LoadAsync( stream, LoadOptions.SetBaseUri | LoadOptions.SetLineInfo, cancellationToken );
            // Cancellation is checked only after the whole XML has been read, and it yields null
            // rather than an exception, so callers must handle null.
            if( cancellationToken.IsCancellationRequested ) return null;
            XElement rootElement = xDoc.Root ?? throw new FileProcessingException( LibraryLocalizer.Localize( "Invalid XML file" ) );
            if( rootElement.Name.LocalName != TAGNAME )
                throw new XmlFileProcessingException( LibraryLocalizer.Localize( $"Invalid root XML element name '{rootElement.Name}'" ), rootElement );

            return LoadFrom( rootElement, file );
        }
    }

    internal void RefreshIncomingDocumentRelations()
    {
        // Each incoming relation re-resolves its element links against this document; the cast
        // throws if one is not an IDocumentsRelationInternal.
        foreach( IDocumentsRelationInternal incomingDocumentsRelation in IncomingDocumentsRelations.Cast<IDocumentsRelationInternal>() )
            incomingDocumentsRelation.ResolveElementRelations();
    }

    protected override IIdentifiable DoLocate( PathIdTraverser traverser )
    {
        ReferenceId? currentComponent  = traverser.CurrentComponent;
        // Only top-level items are matched, by UniqueId, against the traverser's current path
        // component.
        StructuredDocumentItem       item = m_items.FirstOrDefault( r => r.UniqueId == currentComponent.Value.UniqueId );

        if( item != null )
        {
            // On a match the traverser moves past this component and the item resolves the rest of
            // the path; otherwise the base class handles it.
            traverser.MoveNext();
            return item.Locate( traverser );
        }

        return base.DoLocate( traverser );
    }

    private void DoSaveTo( XElement targetElement )
    {
        // Writes Configuration first, then base content, then the Item elements, and finally
        // stamps the scheme version on the root.
        SaveConfigurationTo( targetElement );
        base.DoSaveTo( targetElement );
        SaveItemsTo( targetElement );
        targetElement.SetAttributeValue( SCHEME_VERSION_ATTRNAME, SCHEME_VERSION );
    }

    private void SaveConfigurationTo( XElement targetElement )
    {
        XElement configElement = new( CONFIGURATION_TAGNAME );
        ( (StructuredDocumentConfig)Configuration ).SaveTo( configElement );
        targetElement.Add( configElement );
    }

    private void SaveItemsTo( XElement targetElement )
    {
        foreach( StructuredDocumentItem item in m_items )
        {
            // One Item element per item in list order, the order DoLoadFrom restores.
            XElement itemElement = new( ITEM_TAGNAME );
            item.SaveTo( itemElement );
            targetElement.Add( itemElement );
        }
    }

    private XDocument SaveToXml()
    {
        XElement root = new XElement( TAGNAME );
        XDocument xDoc = new XDocument( root );
        DoSaveTo( root );
        return xDoc;
    }

    protected override void Dispose( bool disposing )
    {
        if( disposing )
        {
            // Items are disposed first, then the list, then the configuration; the base class is
            // disposed in every case.
            m_items.DisposeAll();
            m_items.Dispose();
            Configuration.Dispose();
        }

        base.Dispose( disposing );
    }
}
