using PelteRa.Assessment.Core.StructuredDocuments;

namespace PelteRa.Assessment.Core.Tests;

public class StrDocCompareTests
{
    private const string CONFIG =
        "<Configuration><ItemType name='Req'><AttributeDef name='Text' type='PlainText'/>" +
        "<AttributeDef name='Status' type='Selection'><Choice id='1' name='Open'/><Choice id='2' name='Done'/></AttributeDef>" +
        "</ItemType></Configuration>";

    private static string Item(string id, string text, string status = "1") =>
        $"<Item id='{id}' type='Req'><Attribute name='Text'><Value>{text}</Value></Attribute><Attribute name='Status' value='{status}'/></Item>";

    private static string Doc(params string[] items) => "<StructuredDocument id='d1'>" + CONFIG + string.Concat(items) + "</StructuredDocument>";

    private static readonly string Base = Doc(Item("a", "Alpha"), Item("b", "Beta"), Item("c", "Gamma"));

    [Fact]
    public void DiffAndAlignmentReportAddedRemovedAndChangedRows()
    {
        var revised = Doc(Item("a", "Alpha", "2"), Item("c", "Gamma"), Item("d", "Delta"));

        var delta = StrDocDiff.Compare(Base, revised);
        var rows = StrDocAlignment.Align(Base, revised);

        Assert.Equal("1 added, 1 removed, 1 changed", delta.Summary());
        var change = Assert.Single(delta.Changes, c => c.Kind == StrDocChangeKind.Changed);
        Assert.Equal(new StrDocAttributeChange("Status", "Open", "Done"), Assert.Single(change.AttributeChanges));
        Assert.Equal(new[] { ("a", RowKind.Changed), ("b", RowKind.Removed), ("c", RowKind.Unchanged), ("d", RowKind.Added) },
            rows.Select(r => (r.ItemId, r.Kind)));
    }

    [Fact]
    public void MergeTakesOneSidedEditsAndReportsBothSidedConflict()
    {
        var mine = Doc(Item("a", "Alpha mine"), Item("b", "Beta"), Item("c", "Gamma"));
        var theirs = Doc(Item("a", "Alpha theirs"), Item("b", "Beta"), Item("c", "Gamma theirs"));

        var kept = StrDocMerge.Merge(Base, mine, theirs);
        var taken = StrDocMerge.Merge(Base, mine, theirs, _ => MergeResolution.Theirs);

        var conflict = Assert.Single(kept.Conflicts);
        Assert.Equal(new StrDocConflict("a", "Req", "Text", "Alpha", "Alpha mine", "Alpha theirs"), conflict);
        var merged = StrDocModel.Parse(kept.MergedXml);
        Assert.Equal("Alpha mine", merged.ById("a")!.Value("Text"));
        Assert.Equal("Gamma theirs", merged.ById("c")!.Value("Text"));
        Assert.Equal("Alpha theirs", StrDocModel.Parse(taken.MergedXml).ById("a")!.Value("Text"));
    }

    [Fact]
    public void MergeReportsDeletionAgainstEdit()
    {
        var mine = Doc(Item("a", "Alpha"), Item("c", "Gamma"));                       // deleted b
        var theirs = Doc(Item("a", "Alpha"), Item("b", "Beta edited"), Item("c", "Gamma"));

        var result = StrDocMerge.Merge(Base, mine, theirs);

        var conflict = Assert.Single(result.Conflicts);
        Assert.Equal(("b", "(deleted)", "(modified)"), (conflict.ItemId, conflict.Mine, conflict.Theirs));
        Assert.Null(StrDocModel.Parse(result.MergedXml).ById("b"));                    // mine's deletion stands
    }
}
