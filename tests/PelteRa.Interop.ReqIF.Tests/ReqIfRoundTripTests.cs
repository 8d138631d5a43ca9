/*
 * Round-trip tests between structured documents and the ReqIF exchange format. BuildDocument fills
 * a small requirements document inside a real project; ReqIfExporter turns it into a ReqIF model
 * that ReqIfWriter saves, ReqIfReader loads a file or parses XML back into a model, and
 * ReqIfImporter creates new documents in another project, optionally renaming attributes. The
 * tests inspect the written XML, the imported rows and values, the notes left for broken
 * references and the loss flag of the XHTML conversion. Every project and file lives under one
 * temporary folder per test.
 */
using System.IO.Compression;
using System.Xml.Linq;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Values;
using PelteRa.Models.Common.Identification;
using PelteRa.Models.Common.Naming;
using PelteRa.Models.Common.RichText;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Components.StructuredDocuments.Items;
using PelteRa.Models.Projects;
using PelteRa.Models.Services.Projects;
using Utilities.DotNet.Services;

namespace PelteRa.Interop.ReqIF.Tests;

/// <summary>
/// Exporting a structured document to ReqIF and importing a ReqIF file as new documents.
/// </summary>
public sealed class ReqIfRoundTripTests : IDisposable
{
    /// <summary>
    /// Local-kind due date; DateTime equality compares ticks only, so the import check needs the
    /// same ticks back whatever the Kind.
    /// </summary>
    private static readonly DateTime DUE = new(2025, 3, 14, 9, 30, 0, DateTimeKind.Local);
    private readonly string m_dir = Directory.CreateTempSubdirectory("peltera-reqif-").FullName;
    /// <summary>
    /// Every project made by NewProject, disposed before the folder holding them is deleted
    /// recursively.
    /// </summary>
    private readonly List<IProject> m_projects = new();

    public void Dispose()
    {
        m_projects.ForEach(p => p.Dispose());
        Directory.Delete(m_dir, true);
    }

    // A document in a project folder with plain, rich text, selection and date attributes and a
    // link is written as ReqIF: typed attribute values, the outline as nested hierarchy, the link
    // as a spec relation and the folder in the tool extension.
    [Fact]
    public void DocumentExportsToReqIfWithTypedValuesHierarchyAndLinks()
    {
        IStructuredDocument document = BuildDocument(NewProject("Source"));
        string path = Path.Combine(m_dir, "out.reqif");

        // Export works on a list of documents under one title; result.ReqIf is the in-memory model
        // the writer serialises.
        ReqIfExportResult result = ReqIfExporter.Export(new[] { document }, "Reqs export");
        ReqIfWriter.Write(result.ReqIf, path);

        XNamespace ns = ReqIfReader.NS;
        // Path down to REQ-IF-CONTENT, under which datatypes, objects, relations and
        // specifications are found.
        XElement content = XDocument.Load(path).Root!.Element(ns + "CORE-CONTENT")!.Element(ns + "REQ-IF-CONTENT")!;
        // One spec object per row: R-1, R-2 and R-3.
        Assert.Equal(3, content.Element(ns + "SPEC-OBJECTS")!.Elements().Count());
        // The selection attribute becomes an enumeration datatype named after it, with its choices
        // in declared order.
        XElement priority = content.Descendants(ns + "DATATYPE-DEFINITION-ENUMERATION").Single(d => (string?)d.Attribute("LONG-NAME") == "Priority");
        Assert.Equal(new[] { "Low", "High" }, priority.Descendants(ns + "ENUM-VALUE").Select(e => (string?)e.Attribute("LONG-NAME")));
        // Exactly one date value exists, R-1's, written through DateTimeAttributeFormat.
        Assert.Equal(DateTimeAttributeFormat.Serialize(DUE), (string?)content.Descendants(ns + "ATTRIBUTE-VALUE-DATE").Single().Attribute("THE-VALUE"));
        // Rich text is wrapped in a single XHTML div, with the bold run as a b element.
        XElement xhtml = content.Descendants(ns + "ATTRIBUTE-VALUE-XHTML").First().Element(ns + "THE-VALUE")!.Elements().Single();
        Assert.Equal(ReqIfReader.XHTML + "div", xhtml.Name);
        Assert.Equal("shall", xhtml.Descendants(ReqIfReader.XHTML + "b").Single().Value);

        // Levels become nesting: R-1 and R-3 at the top, R-2 as R-1's only child.
        XElement[] top = content.Descendants(ns + "SPECIFICATION").Single().Element(ns + "CHILDREN")!.Elements().ToArray();
        Assert.Equal(2, top.Length);
        Assert.Single(top[0].Element(ns + "CHILDREN")!.Elements());
        XElement relation = content.Element(ns + "SPEC-RELATIONS")!.Elements().Single();
        // The relation's target is the object under the second top-level entry, R-3, so the
        // refines link leaves as a spec relation.
        Assert.Equal((string?)top[1].Descendants(ns + "SPEC-OBJECT-REF").Single(), (string?)relation.Element(ns + "TARGET")!.Value);
        // The folder is kept in a DOCUMENT element outside the ReqIF namespace, inside
        // TOOL-EXTENSIONS.
        Assert.Equal("specs", (string?)XDocument.Load(path).Descendants(ns + "TOOL-EXTENSIONS").Descendants("DOCUMENT").Single().Attribute("folder"));
    }

    // The ReqIF container is read and imported into another project with the suggested
    // attribute renames: folder, rows, levels, values, rich text and the typed link come back; an
    // object without a Priority value stays without one.
    [Fact]
    public void ReqIfImportsAsNewDocumentWithValuesRichTextAndLinks()
    {
        IStructuredDocument source = BuildDocument(NewProject("Source"));
        string path = Path.Combine(m_dir, "out.reqifz");
        // Written as .reqifz, the zipped form the reader also accepts.
        ReqIfWriter.Write(ReqIfExporter.Export(new[] { source }, "Reqs").ReqIf, path);

        ReqIfDocument reqif = ReqIfReader.Read(path);
        // R-2's enumeration value is stripped from the parsed model before import, so one object
        // arrives with no Priority at all.
        reqif.SpecObjects.Single(o => o.Values.Any(v => v.TheValue == "R-2")).Values.RemoveAll(v => v.Kind == ReqIfDatatypeKind.Enumeration);
        // One suggestion per distinct attribute name; the checks below show ID arriving as ReqID
        // and Text as Contents, while Priority and Due keep their names.
        var renames = reqif.SpecTypes.SelectMany(t => t.Attributes).Select(a => a.LongName!).Distinct()
            .ToDictionary(n => n, ReqIfAttributeAutoRename.Suggest);
        IProject target = NewProject("Target");
        ReqIfImportResult result = ReqIfImporter.Import(reqif, target, new ReqIfImportOptions { AttributeRenames = renames });

        IStructuredDocument document = Assert.Single(result.Documents);
        // The specs folder is recreated in the target project and holds the document file
        // Reqs.strdoc.
        Assert.Equal("Reqs.strdoc", Assert.Single(target.Items.OfType<IFolder>().Single(f => f.Name == "specs").Items).Name);
        IStructuredDocumentItem[] rows = document.Items.ToArray();
        // Levels rebuilt from hierarchy depth: 1, 2, 1.
        Assert.Equal(new[] { 1, 2, 1 }, rows.Select(r => r.Level));
        Assert.Equal(new[] { "R-1", "R-2", "R-3" }, rows.Select(r => Value<IPlainTextAttributeValue>(r, "ReqID").Value));
        Assert.Equal("The pump shall stop.", RichTextPlainText.GetText(Value<IRichTextAttributeValue>(rows[0], "Contents").Value));
        Assert.Equal("High", Value<ISelectionAttributeValue>(rows[0], "Priority").Value.SelectedChoices.Single().Name);
        // The missing value still yields a Priority attribute, just with no selected choice.
        Assert.Empty(Value<ISelectionAttributeValue>(rows[1], "Priority").Value.SelectedChoices);
        Assert.Equal(DUE, Value<IDateTimeAttributeValue>(rows[0], "Due").Value);

        IStructuredDocumentItemRelation link = Assert.Single(rows[0].OutgoingRelations);
        // The target is the very item imported for R-3.
        Assert.Same(rows[2], link.Target);
        Assert.Equal("refines", ((INamedObjectRO)link.Type).Name);
    }

    // A file that is not ReqIF is refused with the reader's message.
    [Theory]
    [InlineData("page.reqif", "Not a ReqIF exchange document (root element is 'html').")]
    [InlineData("page.reqifz", "The .reqifz container has no .reqif entry.")]
    public void FileThatIsNotReqIfIsRefused(string fileName, string message)
    {
        string path = Path.Combine(m_dir, fileName);
        // The container holds only notes.txt, so its content never matters: no .reqif entry is
        // found.
        if (fileName.EndsWith(".reqifz"))
        {
            using ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create);
            using StreamWriter writer = new(zip.CreateEntry("notes.txt").Open());
            writer.Write("<REQ-IF/>");
        }
        else
        {
            File.WriteAllText(path, "<html><body/></html>");
        }

        // Both files fail with InvalidDataException and the exact reader message.
        Assert.Equal(message, Assert.Throws<InvalidDataException>(() => ReqIfReader.Read(path)).Message);
    }

    // Broken references are skipped with a note: an undefined object type, a hierarchy entry
    // naming a missing object (its child moves one level up the tree but keeps its depth) and a
    // relation to an object that was not imported.
    [Fact]
    public void BrokenReferencesAreSkippedWithNotes()
    {
        // o1 is valid; o2 names the undefined type 'nope'; the relation runs from o1 to o2;
        // hierarchy h1 points to the missing 'gone' with o1 as its child, and h3 points to o2.
        const string xml = """
            <REQ-IF xmlns="http://www.omg.org/spec/ReqIF/20110401/reqif.xsd"><CORE-CONTENT><REQ-IF-CONTENT>
              <DATATYPES><DATATYPE-DEFINITION-STRING IDENTIFIER="dt" MAX-LENGTH="50"/></DATATYPES>
              <SPEC-TYPES><SPEC-OBJECT-TYPE IDENTIFIER="t" LONG-NAME="Req"><SPEC-ATTRIBUTES>
                <ATTRIBUTE-DEFINITION-STRING IDENTIFIER="a" LONG-NAME="Text"><TYPE><DATATYPE-DEFINITION-STRING-REF>dt</DATATYPE-DEFINITION-STRING-REF></TYPE></ATTRIBUTE-DEFINITION-STRING>
              </SPEC-ATTRIBUTES></SPEC-OBJECT-TYPE></SPEC-TYPES>
              <SPEC-OBJECTS>
                <SPEC-OBJECT IDENTIFIER="o1"><VALUES><ATTRIBUTE-VALUE-STRING THE-VALUE="kept"><DEFINITION><ATTRIBUTE-DEFINITION-STRING-REF>a</ATTRIBUTE-DEFINITION-STRING-REF></DEFINITION></ATTRIBUTE-VALUE-STRING></VALUES>
                  <TYPE><SPEC-OBJECT-TYPE-REF>t</SPEC-OBJECT-TYPE-REF></TYPE></SPEC-OBJECT>
                <SPEC-OBJECT IDENTIFIER="o2"><TYPE><SPEC-OBJECT-TYPE-REF>nope</SPEC-OBJECT-TYPE-REF></TYPE></SPEC-OBJECT>
              </SPEC-OBJECTS>
              <SPEC-RELATIONS><SPEC-RELATION IDENTIFIER="r"><SOURCE><SPEC-OBJECT-REF>o1</SPEC-OBJECT-REF></SOURCE>
                <TARGET><SPEC-OBJECT-REF>o2</SPEC-OBJECT-REF></TARGET><TYPE><SPEC-RELATION-TYPE-REF>x</SPEC-RELATION-TYPE-REF></TYPE></SPEC-RELATION></SPEC-RELATIONS>
              <SPECIFICATIONS><SPECIFICATION IDENTIFIER="s" LONG-NAME="Spec"><CHILDREN>
                <SPEC-HIERARCHY IDENTIFIER="h1"><OBJECT><SPEC-OBJECT-REF>gone</SPEC-OBJECT-REF></OBJECT><CHILDREN>
                  <SPEC-HIERARCHY IDENTIFIER="h2"><OBJECT><SPEC-OBJECT-REF>o1</SPEC-OBJECT-REF></OBJECT></SPEC-HIERARCHY></CHILDREN></SPEC-HIERARCHY>
                <SPEC-HIERARCHY IDENTIFIER="h3"><OBJECT><SPEC-OBJECT-REF>o2</SPEC-OBJECT-REF></OBJECT></SPEC-HIERARCHY>
              </CHILDREN></SPECIFICATION></SPECIFICATIONS>
            </REQ-IF-CONTENT></CORE-CONTENT></REQ-IF>
            """;

        // Parse takes an already loaded XDocument, so no file is needed.
        ReqIfImportResult result = ReqIfImporter.Import(ReqIfReader.Parse(XDocument.Parse(xml)), NewProject("Target"));

        IStructuredDocumentItem row = Assert.Single(Assert.Single(result.Documents).Items);
        // o1 keeps level 2 though its parent entry was dropped, and REQIF_ID_COLUMN holds its
        // source identifier.
        Assert.Equal(("kept", 2, "o1"), (Value<IPlainTextAttributeValue>(row, "Text").Value, row.Level, Value<IPlainTextAttributeValue>(row, ReqIfImporter.REQIF_ID_COLUMN).Value));
        Assert.Contains("Spec: spec object type 'nope' is undefined — its objects are skipped.", result.Notes);
        Assert.Contains("Spec: hierarchy references missing object 'gone' — skipped.", result.Notes);
        // o2 was skipped with its type, so the o1 to o2 relation has no imported target and is
        // counted here.
        Assert.Contains("1 spec relation(s) reference objects outside the imported specifications — skipped.", result.Notes);
        Assert.Empty(row.OutgoingRelations);
    }

    // Attributes of one type sharing a name get de-duplicated columns, and each value lands in its own column.
    [Fact]
    public void SameNamedAttributesKeepTheirOwnValues()
    {
        // Three string definitions a, b and c share the long name Text.
        string definitions = string.Concat(new[] { "a", "b", "c" }.Select(id =>
            $"<ATTRIBUTE-DEFINITION-STRING IDENTIFIER=\"{id}\" LONG-NAME=\"Text\"><TYPE><DATATYPE-DEFINITION-STRING-REF>dt</DATATYPE-DEFINITION-STRING-REF></TYPE></ATTRIBUTE-DEFINITION-STRING>"));
        string values = string.Concat(new[] { ("a", "one"), ("b", "two"), ("c", "three") }.Select(v =>
            $"<ATTRIBUTE-VALUE-STRING THE-VALUE=\"{v.Item2}\"><DEFINITION><ATTRIBUTE-DEFINITION-STRING-REF>{v.Item1}</ATTRIBUTE-DEFINITION-STRING-REF></DEFINITION></ATTRIBUTE-VALUE-STRING>"));
        string xml = $"""
            <REQ-IF xmlns="http://www.omg.org/spec/ReqIF/20110401/reqif.xsd"><CORE-CONTENT><REQ-IF-CONTENT>
              <DATATYPES><DATATYPE-DEFINITION-STRING IDENTIFIER="dt" MAX-LENGTH="50"/></DATATYPES>
              <SPEC-TYPES><SPEC-OBJECT-TYPE IDENTIFIER="t" LONG-NAME="Req"><SPEC-ATTRIBUTES>{definitions}</SPEC-ATTRIBUTES></SPEC-OBJECT-TYPE></SPEC-TYPES>
              <SPEC-OBJECTS><SPEC-OBJECT IDENTIFIER="o1"><VALUES>{values}</VALUES><TYPE><SPEC-OBJECT-TYPE-REF>t</SPEC-OBJECT-TYPE-REF></TYPE></SPEC-OBJECT></SPEC-OBJECTS>
              <SPECIFICATIONS><SPECIFICATION IDENTIFIER="s" LONG-NAME="Spec"><CHILDREN>
                <SPEC-HIERARCHY IDENTIFIER="h1"><OBJECT><SPEC-OBJECT-REF>o1</SPEC-OBJECT-REF></OBJECT></SPEC-HIERARCHY>
              </CHILDREN></SPECIFICATION></SPECIFICATIONS>
            </REQ-IF-CONTENT></CORE-CONTENT></REQ-IF>
            """;

        ReqIfImportResult result = ReqIfImporter.Import(ReqIfReader.Parse(XDocument.Parse(xml)), NewProject("Target"));

        IStructuredDocumentItem row = Assert.Single(Assert.Single(result.Documents).Items);
        // Column names follow the clashes: a keeps Text, b becomes Text (2), and c, clashing with
        // Text and then with Text (2), gets the suffix twice.
        Assert.Equal(new[] { "one", "two", "three" }, new[] { "Text", "Text (2)", "Text (2) (2)" }.Select(n => Value<IPlainTextAttributeValue>(row, n).Value));
    }

    // Two rows carrying the same stored ReqIF.ID still export as spec objects with distinct identifiers.
    [Fact]
    public void RepeatedStoredIdExportsAsDistinctIdentifiers()
    {
        // Document at the project root, with no folder.
        IFile file = NewProject("Source").CreateFile("Reqs", IFile.EFileType.StructuredDocument);
        var document = (IStructuredDocument)file.Document!;
        // Items a new document starts with are removed so only the rows added below are exported;
        // BuildDocument does the same.
        foreach (IStructuredDocumentItem existing in document.Items.ToList())
            document.RemoveItem(existing);
        IStructuredDocumentItemType type = StructuredDocumentSchemaBuilder.AddItemType(document, "Requirement",
            new StructuredDocumentSchemaBuilder.AttributeSpec(ReqIfImporter.REQIF_ID_COLUMN, EAttributeDataType.PlainText));
        for (int i = 0; i < 2; i++)
        {
            IStructuredDocumentItem item = document.CreateItem(type);
            document.AddItem(item);
            // Both rows store the same id.
            Value<IPlainTextAttributeValue>(item, ReqIfImporter.REQIF_ID_COLUMN).Value = "REQ-1";
        }

        ReqIfExportResult result = ReqIfExporter.Export(new[] { document }, "Reqs");

        // Identifiers stay distinct, and one object still carries REQ-1, so the stored id is used
        // where it does not clash.
        Assert.Equal(2, result.ReqIf.SpecObjects.Select(o => o.Identifier).Distinct().Count());
        Assert.Contains(result.ReqIf.SpecObjects, o => o.Identifier == "REQ-1");
    }

    // XHTML the model can carry reads back without loss; unknown markup and unresolved objects keep
    // their text but are reported.
    [Theory]
    [InlineData("<p>a <b>b</b><br/>c</p><ul><li>d</li></ul>", false, "a b\nc\nd")]
    [InlineData("<h1>Title</h1>", true, "Title")]
    [InlineData("<p><object data=\"images/x.png\">Figure</object></p>", true, "Figure")]
    public void XhtmlOutsideTheSubsetIsReportedLost(string body, bool expectedLossy, string expectedText)
    {
        // The body is wrapped in an XHTML-namespace div, the form the export test finds inside
        // ReqIF rich text values.
        XElement xhtml = XElement.Parse($"<div xmlns=\"http://www.w3.org/1999/xhtml\">{body}</div>");

        RichTextSection section = XhtmlRichText.ToSection(xhtml, out bool lossy);

        Assert.Equal(expectedLossy, lossy);
        // The br and each list item become new lines; RichTextPlainText adds no bullet sign to the
        // list item.
        Assert.Equal(expectedText, RichTextPlainText.GetText(section));
    }

    /// <summary>
    /// Each project gets its own subfolder of m_dir, comes from the global IProjectManager service
    /// and is recorded for disposal.
    /// </summary>
    private IProject NewProject(string name)
    {
        string directory = Directory.CreateDirectory(Path.Combine(m_dir, name)).FullName;
        IProject project = ServiceProvider.GetGlobalService<IProjectManager>().NewProject(Path.Combine(directory, name + IProject.FILE_EXTENSION), true)!;
        m_projects.Add(project);
        return project;
    }

    /// <summary>Reqs in folder specs: R-1 (level 1, rich text, High, due date) with child R-2, then R-3; R-1 refines R-3.</summary>
    private static IStructuredDocument BuildDocument(IProject project)
    {
        // The specs folder is what the export writes into the tool extension and the import
        // recreates.
        IFile file = project.CreateFolder("specs").CreateFile("Reqs", IFile.EFileType.StructuredDocument);
        var document = (IStructuredDocument)file.Document!;
        foreach (IStructuredDocumentItem existing in document.Items.ToList())
            document.RemoveItem(existing);
        // One item type with four columns: a plain text ID capped at 20 characters, rich text, a
        // Low/High selection and a date.
        IStructuredDocumentItemType type = StructuredDocumentSchemaBuilder.AddItemType(document, "Requirement",
            new StructuredDocumentSchemaBuilder.AttributeSpec("ID", EAttributeDataType.PlainText, MaxLength: 20),
            new StructuredDocumentSchemaBuilder.AttributeSpec("Text", EAttributeDataType.RichText),
            new StructuredDocumentSchemaBuilder.AttributeSpec("Priority", EAttributeDataType.Selection, Choices: new[] { "Low", "High" }),
            new StructuredDocumentSchemaBuilder.AttributeSpec("Due", EAttributeDataType.DateTime));

        var rows = new List<IStructuredDocumentItem>();
        // The level per row gives the outline: R-2 nests under R-1, R-3 is back at the top.
        foreach ((string id, int level) in new[] { ("R-1", 1), ("R-2", 2), ("R-3", 1) })
        {
            IStructuredDocumentItem item = document.CreateItem(type);
            document.AddItem(item);
            item.Level = level;
            Value<IPlainTextAttributeValue>(item, "ID").Value = id;
            rows.Add(item);
        }

        var text = new RichTextParagraph();
        text.Contents.Add(new RichTextRun("The pump "));
        text.Contents.Add(new RichTextRun("shall") { Bold = true });
        text.Contents.Add(new RichTextRun(" stop."));
        var section = new RichTextSection();
        section.Blocks.Add(text);
        Value<IRichTextAttributeValue>(rows[0], "Text").Value = section;
        var priority = Value<ISelectionAttributeValue>(rows[0], "Priority");
        // The selection value is built from the definition's own choice object named High, not
        // from a bare string.
        priority.Value = priority.Definition.CreateValue(priority.Definition.DatatypeConfig.AvailableChoices.Single(c => c.Name == "High"));
        Value<IDateTimeAttributeValue>(rows[0], "Due").Value = DUE;

        // An item link needs a documents relation first; this one points from the document to
        // itself, since both rows live in it.
        var documentsRelation = document.CreateDocumentsRelation(document.Configuration.GetDefaultDocumentsRelationType(), document.ReferenceId);
        // The item relation is typed 'refines' through the document configuration and names its
        // target by the LocalId of R-3.
        var relation = rows[0].CreateOutgoingRelation(document.Configuration.GetOrCreateElementsRelationType("refines"), documentsRelation, LocalId.Build(rows[2]));
        // Both relations are attached, document level first, then saved so the export sees them.
        document.AddOutgoingDocumentsRelation(documentsRelation);
        rows[0].AddOutgoingRelation(relation);
        document.Save();
        return document;
    }

    /// <summary>
    /// Finds an attribute value by column name and casts it; Single throws when the name is absent
    /// or repeated, so every call also checks that the column exists exactly once.
    /// </summary>
    private static T Value<T>(IStructuredDocumentItem item, string name) where T : class, IAttributeValue =>
        (T)item.AttributeValues.Single(v => v.Name == name);
}
