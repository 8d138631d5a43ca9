using System.Reflection;
using PelteRa.Models.Common.Identification;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Components.StructuredDocuments.Items;
using PelteRa.Models.Common.Documents;
using PelteRa.Models.Issues;
using PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.Relations;
using PelteRa.ViewModels.Services.Navigation;
using Utilities.DotNet.UndoRedo;

namespace PelteRa.ViewModels.Tests;

public sealed class EditingTests
{
    /// <summary>The editor's link action (internal to PelteRa.ViewModels), linking a row to a row of another document over a new documents relation.</summary>
    private static IUndoRedoAction LinkAction(IStructuredDocument source, IStructuredDocumentItem from, IStructuredDocumentItem to, IStructuredDocument target)
    {
        var documentsRelation = source.CreateDocumentsRelation(source.Configuration.GetDefaultDocumentsRelationType(), target.ReferenceId);
        var relation = from.CreateOutgoingRelation(source.Configuration.GetDefaultElementsRelationType(), documentsRelation, LocalId.Build(to));
        return (IUndoRedoAction)Activator.CreateInstance(typeof(DocumentLocationIndex).Assembly.GetType(
            "PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.Relations.Actions.AddOutgoingLinkAction", true)!, from, relation, source)!;
    }

    // A link undone and then dropped by a new edit, or by closing the pane (its history disposed as the pane
    // does), releases only the link: the rows keep their values and the document saves them.
    [Fact]
    public void UndoneLinksReleasedByANewEditOrClosingThePaneLeaveTheRows()
    {
        using var scratch = new ScratchProject();
        IStructuredDocument hazards = scratch.NewDocument("Hazards", ("HZ-1", "a"), ("HZ-2", "b")), goals = scratch.NewDocument("Goals", ("SG-1", "c"));
        IStructuredDocumentItem goal = ScratchProject.Row(goals, "SG-1");
        IUndoRedoActionManager history = new UndoRedoActionManager(uint.MaxValue);

        history.RegisterAndDo(LinkAction(hazards, ScratchProject.Row(hazards, "HZ-2"), goal, goals));
        history.Undo();
        history.RegisterAndDo(LinkAction(hazards, ScratchProject.Row(hazards, "HZ-1"), goal, goals));
        Assert.Empty(ScratchProject.Row(hazards, "HZ-2").OutgoingRelations);
        Assert.Single(ScratchProject.Row(hazards, "HZ-1").OutgoingRelations);

        history.Undo();
        ((IDisposable)history).Dispose();
        hazards.Save();
        Assert.Empty(ScratchProject.Row(hazards, "HZ-1").OutgoingRelations);
        string saved = File.ReadAllText(hazards.File.FullPath);
        Assert.Contains("HZ-1", saved);
        Assert.Contains("HZ-2", saved);
    }

    // A documents relation whose target is lost and found again clears its issues (a Reset) and adds the new ones:
    // the link group shows the broken-relation warning while the target is lost and drops it once it is found.
    [Fact]
    public void LinkGroupErrorsFollowTheRelationIssuesWhenTheyAreClearedAndRefilled()
    {
        using var scratch = new ScratchProject();
        IStructuredDocument hazards = scratch.NewDocument("Hazards", ("HZ-1", "a")), goals = scratch.NewDocument("Goals", ("SG-1", "c"));
        IDocumentsRelation relation = hazards.CreateDocumentsRelation(hazards.Configuration.GetDefaultDocumentsRelationType(), goals.ReferenceId);
        hazards.AddOutgoingDocumentsRelation(relation);
        var group = (LinksDocumentGroupVM)typeof(LinksDocumentGroupVM).GetMethod("Create", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [relation, ELinksDirection.Outgoing, null])!;

        hazards.DetachAllGlobalRelations();
        Assert.Equal(EIssueSeverity.Warning, group.HighestIssueSeverity);
        Assert.StartsWith("Broken document relation: ", group.Tooltip);
        hazards.ResolveGlobalRelationsTo(goals);
        Assert.Null(group.HighestIssueSeverity);
        Assert.Null(group.Tooltip);
    }
}
