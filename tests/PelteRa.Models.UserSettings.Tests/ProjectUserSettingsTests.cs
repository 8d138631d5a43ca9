using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using PelteRa.Models.UserSettings.ProjectUserSettings.ProjectExplorer.Implementation;
using PelteRa.Models.UserSettings.Workspace.Implementation;

namespace PelteRa.Models.UserSettings.Tests;

using ProjectUserSettings = PelteRa.Models.UserSettings.Implementation.ProjectUserSettings;

/// <summary>
/// The per-project user settings (open documents, explorer state, document views) kept in the
/// project's .user folder, and the dock layout file wrapper. No WPF type is touched.
/// </summary>
public sealed class ProjectUserSettingsTests : IDisposable
{
  private readonly string m_dir = Directory.CreateTempSubdirectory("peltera-usersettings-").FullName;

  public void Dispose() => Directory.Delete(m_dir, true);

  // The open documents with the active one, the expanded explorer nodes and a document's user view
  // come back when the project is opened again; collapsed nodes are not kept.
  [Fact]
  public void OpenDocumentsAndExplorerStateSurviveSaveAndLoad()
  {
    Guid documentId = Guid.NewGuid();
    var settings = new ProjectUserSettings(m_dir);
    settings.ProjectExplorerSettings.Nodes.Add(new NodeUserSettings(true, "specs"));
    settings.ProjectExplorerSettings.Nodes.Add(new NodeUserSettings(false, "specs/old"));
    settings.SaveProjectExplorerSettings();
    settings.SaveOpenDocumentsSettings(new[] { "doc-a", "doc-b" }, "doc-b");
    var view = settings.GetStructuredDocumentSettings(documentId);
    view.SaveUserView("Mine", new[] { ("ID", 80.5), ("Text", double.NaN) });
    view.RememberUserView("Mine");
    view.Save();

    var reopened = new ProjectUserSettings(m_dir);

    Assert.Equal(new[] { ("specs", true) }, reopened.ProjectExplorerSettings.Nodes.Select(n => (n.Path, n.IsExpanded)));
    Assert.Equal(new[] { "doc-a", "doc-b" }, reopened.OpenDocumentsSettings.OpenDocuments);
    Assert.Equal("doc-b", reopened.OpenDocumentsSettings.ActiveDocument);
    var reloadedView = reopened.GetStructuredDocumentSettings(documentId);
    Assert.Equal(("Mine", (string?)null), (reloadedView.LastUserViewName, reloadedView.LastViewName));
    Assert.Equal(new[] { ("ID", 80.5), ("Text", 0d) }, reloadedView.UserViews.Single().Columns);
  }

  // An active id outside the open list is dropped; an empty list removes the saved file.
  [Fact]
  public void ForeignActiveIdIsDroppedAndEmptyListRemovesTheFile()
  {
    var settings = new ProjectUserSettings(m_dir);
    settings.SaveOpenDocumentsSettings(new[] { "doc-a" }, "doc-z");
    Assert.Null(new ProjectUserSettings(m_dir).OpenDocumentsSettings.ActiveDocument);

    settings.SaveOpenDocumentsSettings(Array.Empty<string>());
    Assert.Empty(new ProjectUserSettings(m_dir).OpenDocumentsSettings.OpenDocuments);
    Assert.Empty(Directory.GetFiles(Path.Combine(m_dir, ".user")));
  }

  // The last view is stored with its kind: a shared view, a user view or a custom column set
  // each come back as what they were, the others forgotten.
  [Theory]
  [InlineData("shared", "Review", null, 0)]
  [InlineData("user", null, "Review", 0)]
  [InlineData("custom", null, null, 1)]
  public void LastViewComesBackAsItsKind(string kind, string? sharedView, string? userView, int customColumns)
  {
    Guid documentId = Guid.NewGuid();
    var view = new ProjectUserSettings(m_dir).GetStructuredDocumentSettings(documentId);
    view.RememberCustomColumns(new[] { ("ID", 60d) });
    if (kind == "shared")
      view.RememberSharedView("Review");
    else if (kind == "user")
      view.RememberUserView("Review");
    view.Save();

    var reloaded = new ProjectUserSettings(m_dir).GetStructuredDocumentSettings(documentId);

    Assert.Equal((sharedView, userView, customColumns), (reloaded.LastViewName, reloaded.LastUserViewName, reloaded.CustomColumns.Count));
  }

  // The dock layout travels wrapped with a version; a layout of another version is not applied.
  [Fact]
  public void DockLayoutOfAnotherVersionIsIgnored()
  {
    const string layout = "<LayoutRoot><Pane id=\"explorer\"/></LayoutRoot>";
    XDocument wrapped = DockLayoutUserSettingsManager.Wrap(layout);
    Assert.Equal(layout, DockLayoutUserSettingsManager.Unwrap(wrapped));

    wrapped.Root!.SetAttributeValue("version", 2);
    Assert.Null(DockLayoutUserSettingsManager.Unwrap(wrapped));
  }
}
