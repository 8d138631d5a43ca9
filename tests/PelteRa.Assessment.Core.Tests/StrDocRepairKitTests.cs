using PelteRa.Assessment.Core.StructuredDocuments;

namespace PelteRa.Assessment.Core.Tests;

public class StrDocRepairKitTests : IDisposable
{
    private const string A = "11111111-1111-1111-1111-111111111111";
    private const string B = "22222222-2222-2222-2222-222222222222";
    private const string DOC = "33333333-3333-3333-3333-333333333333";

    private readonly string m_root = Directory.CreateTempSubdirectory("strdoc-repair").FullName;

    public void Dispose() => Directory.Delete(m_root, true);

    private string Write(string name, string body)
    {
        var path = Path.Combine(m_root, name);
        File.WriteAllText(path, $"<StructuredDocument id='{DOC}' scheme-version='1'>\n" +
            "<Configuration><ItemType name='Req'><AttributeDef name='Text' type='PlainText'/></ItemType></Configuration>\n" +
            body + "\n</StructuredDocument>");
        return path;
    }

    private static RepairChoice[] Choose(StrDocHealthReport report, params string[] alternates) =>
        report.Diagnostics.Where(d => d.CanAutoFix)
            .Select(d => new RepairChoice(d.Code, d.Key, alternates.Contains(d.Code))).ToArray();

    [Fact]
    public void RepairFixesWhatAnalyzeFindsAndKeepsTheContent()
    {
        var path = Write("a.strdoc",
            $"<Item id='{A}' type='Req'><Attribute name='Text'><Value>first</Value></Attribute><Attribute name='Text'><Value>second</Value></Attribute></Item>\n" +
            $"<Item id='{A}' type='Req'><Attribute name='Text'><Value>copy</Value></Attribute><Attribute name='Note'><Value>stray</Value></Attribute></Item>\n" +
            "<Item id='not-a-guid' type='Risk'><Attribute name='Text'><Value>risk</Value></Attribute></Item>");

        var report = StrDocRepairKit.Analyze(path, m_root);
        var result = StrDocRepairKit.Repair(path, m_root, Choose(report));
        var after = StrDocRepairKit.Analyze(path, m_root);

        Assert.False(report.IsHealthy);
        Assert.Equal(new[]
        {
            (StrDocRepairKit.DUPLICATE_ATTRIBUTE, "item[1]/Text", 3),
            (StrDocRepairKit.DUPLICATE_ITEM_ID, "item[2]", 4),
            (StrDocRepairKit.UNDEFINED_ATTRIBUTE, "item[2]/attribute#2", 4),
            (StrDocRepairKit.INVALID_ITEM_ID, "item[3]", 5),
            (StrDocRepairKit.UNKNOWN_ITEM_TYPE, "item[3]", 5),
        }, report.Diagnostics.Select(d => (d.Code, d.Key, d.Line ?? 0)));
        Assert.True(result.Changed);
        Assert.Equal(5, result.Log.Count);
        // The added item type has no definitions yet, so its item's attribute is the next finding.
        var left = Assert.Single(after.Diagnostics);
        Assert.Equal((StrDocRepairKit.UNDEFINED_ATTRIBUTE, "item[3]/attribute#1"), (left.Code, left.Key));
        var items = StrDocModel.ParseFile(path).Items;
        Assert.Equal(new[] { "first", "copy", "risk" }, items.Select(i => i.Value("Text")));
        Assert.Equal(3, items.Select(i => i.Id).Distinct().Count());
    }

    [Fact]
    public void AlternateFixesAndProjectWideDocumentId()
    {
        Write("other.strdoc", string.Empty);
        var path = Write("a.strdoc",
            $"<Item id='{B}' type='Req'><Attribute name='Text'><Value>first</Value></Attribute><Attribute name='Text'><Value>second</Value></Attribute>" +
            "<Attribute name='Owner'><Value>ann</Value></Attribute></Item>");

        var report = StrDocRepairKit.Analyze(path, m_root);
        StrDocRepairKit.Repair(path, m_root, Choose(report, StrDocRepairKit.DUPLICATE_ATTRIBUTE, StrDocRepairKit.UNDEFINED_ATTRIBUTE));

        Assert.Equal(StrDocRepairKit.SHARED_DOCUMENT_ID, report.Diagnostics[0].Code);
        Assert.Equal(ERepairSeverity.Error, report.Diagnostics[0].Severity);
        Assert.Empty(StrDocRepairKit.Analyze(path, m_root).Diagnostics);
        Assert.NotEqual(DOC, StrDocXmlEditor.GetDocumentId(path));
        var item = Assert.Single(StrDocModel.ParseFile(path).Items);
        Assert.Equal(("second", "ann"), (item.Value("Text"), item.Value("Owner")));
    }

    [Theory]
    [InlineData("<StructuredDocument><Item>\n</StructuredDocument>", StrDocRepairKit.MALFORMED_XML, 2)]
    [InlineData("<StructuredDocumentTemplate/>", StrDocRepairKit.WRONG_ROOT, 1)]
    [InlineData("<StructuredDocument scheme-version='2'><Configuration/></StructuredDocument>", StrDocRepairKit.SCHEME_VERSION, 1)]
    [InlineData("<StructuredDocument>\n<Item type='Req'/></StructuredDocument>", StrDocRepairKit.NO_CONFIGURATION, 1)]
    public void DamageWithoutDeterministicFixIsReportedAndLeftAlone(string xml, string code, int line)
    {
        var path = Path.Combine(m_root, "broken.strdoc");
        File.WriteAllText(path, xml);

        var report = StrDocRepairKit.Analyze(path, m_root);
        var result = StrDocRepairKit.Repair(path, m_root, new[] { new RepairChoice(code, "document") });

        var diagnostic = Assert.Single(report.Diagnostics);
        Assert.Equal((code, ERepairSeverity.Error, line, false), (diagnostic.Code, diagnostic.Severity, diagnostic.Line, diagnostic.CanAutoFix));
        Assert.False(result.Changed);
        Assert.Equal(xml, File.ReadAllText(path));
    }
}
