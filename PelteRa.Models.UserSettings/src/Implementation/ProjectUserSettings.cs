/*
 * Keeps per-project user settings as XML files in a hidden ".user" folder inside the project
 * directory. The constructor reads the project explorer and open documents files into in-memory
 * lists. The two Save methods rebuild those files from the lists, and delete a file when there is
 * nothing left to store. Per-document settings objects are cached by Guid and created on first
 * request with this object passed in. OpenDocumentSettings and SaveDocumentSettings load and store
 * one XDocument per file name in a Documents subfolder. The static SuppressSaving flag is shared
 * by all instances and turns only the two Save methods into no-ops.
 */
using PelteRa.Models.UserSettings.Components.StructuredDocuments;
using PelteRa.Models.UserSettings.Components.StructuredDocuments.Implementation;
using PelteRa.Models.UserSettings.ProjectUserSettings.OpenDocuments.Implementation;
using PelteRa.Models.UserSettings.ProjectUserSettings.ProjectExplorer.Implementation;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace PelteRa.Models.UserSettings.Implementation;

public class ProjectUserSettings : IProjectUserSettings
{
  //****************************************************************************
  public IStructuredDocumentUserSettings GetStructuredDocumentSettings(Guid documentId)
  {
    // Repeated calls with the same id return the same instance, so all callers share one settings
    // object per document. A new one is given the id and this owner.
    if (!m_structuredDocuments.TryGetValue(documentId, out StructuredDocumentUserSettings? settings))
    {
      settings = new StructuredDocumentUserSettings(documentId, this);
      m_structuredDocuments[documentId] = settings;
    }

    return settings;
  }

  //****************************************************************************
  public XDocument? OpenDocumentSettings(string filename)
  {
    // For filename "abc" the path is <project>/.user/Documents/abc.settings. A missing file gives
    // null rather than an empty document.
    string filePath = Path.Combine(m_projectDirectory, USER_SETTINGS_FOLDER_NAME, USER_SETTINGS_DOCUMENTS_FOLDER_NAME, $"{filename}.{DOCUMENT_SETTINGS_EXTENSION}");

    return File.Exists(filePath) ? XDocument.Load(filePath) : null;
  }

  //****************************************************************************
  public void SaveDocumentSettings(string filename, XDocument xmlDoc)
  {
    // XDocument.Save does not create directories, so both folder levels must exist before writing.
    EnsureDocumentSettingsFolderExists();

    string filePath = Path.Combine(m_projectDirectory, USER_SETTINGS_FOLDER_NAME, USER_SETTINGS_DOCUMENTS_FOLDER_NAME, $"{filename}.{DOCUMENT_SETTINGS_EXTENSION}");
    xmlDoc.Save(filePath);
  }

  //############################################################################
  //****************************************************************************
  public static bool SuppressSaving { get; set; } = false;

  //****************************************************************************
  //############################################################################
  public void SaveProjectExplorerSettings()
  {
    // SuppressSaving is static, so setting it stops saving for every project instance. It does not
    // affect SaveDocumentSettings.
    if (SuppressSaving) return;

    string filePath = Path.Combine(m_projectDirectory, USER_SETTINGS_FOLDER_NAME, PROJECT_EXPLORER_SETTINGS_FILE_NAME);

    // An empty node list removes the file, so the next load starts with no nodes instead of stale
    // ones.
    if (ProjectExplorerSettings.Nodes.Count == 0)
    {
      if (File.Exists(filePath))
        File.Delete(filePath);

      return;
    }

    EnsureUserSettingsFolderExists();

    var rootElement = new XElement(PROJECT_EXPLORER_SETTINGS_ROOT);

    // Only expanded nodes are written, so every saved isExpanded is true and collapsed nodes are
    // simply forgotten. If nodes exist but none are expanded, the file is still written with an
    // empty root.
    foreach (var node in ProjectExplorerSettings.Nodes.Where(n => n.IsExpanded))
    {
      var nodeElement = new XElement(PROJECT_EXPLORER_NODE_ELEMENT_NAME);
      nodeElement.SetAttributeValue(NODE_ELEMENT_PATH_ATTR_NAME, node.Path);
      nodeElement.SetAttributeValue(NODE_ELEMENT_IS_EXPANDED_ATTR_NAME, node.IsExpanded);

      rootElement.Add(nodeElement);
    }

    new XDocument(rootElement).Save(filePath);
  }

  //############################################################################
  public void SaveOpenDocumentsSettings(IEnumerable<string> openDocumentIds)
  {
    // With no active id, ActiveDocument always ends up null.
    SaveOpenDocumentsSettings(openDocumentIds, null);
  }

  //****************************************************************************
  public void SaveOpenDocumentsSettings(IEnumerable<string> openDocumentIds, string? activeDocumentId)
  {
    if (SuppressSaving) return;

    // The SuppressSaving check comes before this, so while suppressed even the in-memory lists
    // keep their old contents. Otherwise they are replaced before the file check, so they mirror
    // the arguments even when the file ends up deleted.
    OpenDocumentsSettings.OpenDocuments.Clear();
    OpenDocumentsSettings.OpenDocuments.AddRange(openDocumentIds);
    // A null active id is looked up as an empty string. An active id not in the list is dropped:
    // with ids "a","b" and active "c", ActiveDocument becomes null.
    OpenDocumentsSettings.ActiveDocument = OpenDocumentsSettings.OpenDocuments.Contains(activeDocumentId ?? string.Empty) ? activeDocumentId : null;

    string filePath = Path.Combine(m_projectDirectory, USER_SETTINGS_FOLDER_NAME, OPEN_DOCUMENTS_SETTINGS_FILE_NAME);

    if (OpenDocumentsSettings.OpenDocuments.Count == 0)
    {
      if (File.Exists(filePath))
        File.Delete(filePath);

      return;
    }

    EnsureUserSettingsFolderExists();

    var rootElement = new XElement(OPEN_DOCUMENTS_SETTINGS_ROOT);

    foreach (var documentId in OpenDocumentsSettings.OpenDocuments)
    {
      var docElement = new XElement(OPEN_DOCUMENT_ELEMENT_NAME);
      docElement.SetAttributeValue(OPEN_DOCUMENT_ID_ATTR_NAME, documentId);

      // Plain string equality, so if the active id appears more than once, each copy gets
      // active="true".
      if (documentId == OpenDocumentsSettings.ActiveDocument)
        docElement.SetAttributeValue(OPEN_DOCUMENT_ACTIVE_ATTR_NAME, true);

      rootElement.Add(docElement);
    }

    new XDocument(rootElement).Save(filePath);
  }

  //****************************************************************************
  public ProjectExplorerUserSettings ProjectExplorerSettings { get; } = new();
  public OpenDocumentsUserSettings OpenDocumentsSettings { get; } = new();

  //****************************************************************************
  public ProjectUserSettings(string projectDirectory)
  {
    // Both loads run during construction and append to the lists, which start empty. A file that
    // is not well-formed XML makes XDocument.Load throw out of the constructor.
    m_projectDirectory = projectDirectory;

    LoadProjectExplorerSettings();
    LoadOpenDocumentsSettings();
  }

  //############################################################################
  private void EnsureUserSettingsFolderExists()
  {
    // The folder path is rebuilt from the project directory on each call.
    string userSettingsDirectory = Path.Combine(m_projectDirectory, USER_SETTINGS_FOLDER_NAME);
    
    if (!Directory.Exists(userSettingsDirectory))
    {
      Directory.CreateDirectory(userSettingsDirectory);
      // The Hidden attribute is added only when the folder is first created. A folder that already
      // exists is left as it is.
      File.SetAttributes(userSettingsDirectory, File.GetAttributes(userSettingsDirectory) | FileAttributes.Hidden);
    }
  }

  //****************************************************************************
  private void EnsureDocumentSettingsFolderExists()
  {
    // The parent is created first so that it also gets the Hidden flag. Creating only the nested
    // path would create the parent without that flag.
    EnsureUserSettingsFolderExists();

    string documentSettingsDirectory = Path.Combine(m_projectDirectory, USER_SETTINGS_FOLDER_NAME, USER_SETTINGS_DOCUMENTS_FOLDER_NAME);
    
    if (!Directory.Exists(documentSettingsDirectory))
    {
      Directory.CreateDirectory(documentSettingsDirectory);
      File.SetAttributes(documentSettingsDirectory, File.GetAttributes(documentSettingsDirectory) | FileAttributes.Hidden);
    }
  }

  //****************************************************************************
  private void LoadProjectExplorerSettings()
  {
    // A missing file, or a root with a different name, leaves the node list empty.
    string filePath = Path.Combine(m_projectDirectory, USER_SETTINGS_FOLDER_NAME, PROJECT_EXPLORER_SETTINGS_FILE_NAME);

    if (File.Exists(filePath))
    {
      var doc = XDocument.Load(filePath);
      var rootElement = doc.Element(PROJECT_EXPLORER_SETTINGS_ROOT);

      if (rootElement is not null)
      {
        foreach (var nodeElement in rootElement.Elements(PROJECT_EXPLORER_NODE_ELEMENT_NAME))
        {
          var pathAttribute = nodeElement.Attribute(NODE_ELEMENT_PATH_ATTR_NAME);
          var isExpandedAttribute = nodeElement.Attribute(NODE_ELEMENT_IS_EXPANDED_ATTR_NAME);

          // Elements without a path, without isExpanded, or with a value bool.TryParse rejects are
          // skipped silently. Parsing ignores case, so "true" and "True" both load.
          if (pathAttribute is not null && isExpandedAttribute is not null && bool.TryParse(isExpandedAttribute.Value, out bool isExpanded))
            ProjectExplorerSettings.Nodes.Add(new NodeUserSettings(isExpanded, pathAttribute.Value));
        }
      }
    }
  }

  //****************************************************************************
  private void LoadOpenDocumentsSettings()
  {
    string filePath = Path.Combine(m_projectDirectory, USER_SETTINGS_FOLDER_NAME, OPEN_DOCUMENTS_SETTINGS_FILE_NAME);

    if (File.Exists(filePath))
    {
      var doc = XDocument.Load(filePath);
      var rootElement = doc.Element(OPEN_DOCUMENTS_SETTINGS_ROOT);

      if (rootElement is not null)
      {
        foreach (var documentElement in rootElement.Elements(OPEN_DOCUMENT_ELEMENT_NAME))
        {
          var idAttribute = documentElement.Attribute(OPEN_DOCUMENT_ID_ATTR_NAME);

          if (idAttribute is not null)
          {
            // Every element with an id is added in file order, duplicates included.
            OpenDocumentsSettings.OpenDocuments.Add(idAttribute.Value);

            var activeAttribute = documentElement.Attribute(OPEN_DOCUMENT_ACTIVE_ATTR_NAME);
            
            // The cast yields null for a missing attribute and throws FormatException for a value
            // that is not a valid XML boolean. If several elements are marked active, the last one
            // wins.
            if ((bool?)activeAttribute == true)
              OpenDocumentsSettings.ActiveDocument = idAttribute.Value;
          }
        }
      }
    }
  }

  //############################################################################
  private const string USER_SETTINGS_FOLDER_NAME = ".user";
  private const string USER_SETTINGS_DOCUMENTS_FOLDER_NAME = "Documents";

  private const string DOCUMENT_SETTINGS_EXTENSION = "settings";

  private const string PROJECT_EXPLORER_SETTINGS_ROOT = "ProjectExplorerSettings";
  private const string OPEN_DOCUMENTS_SETTINGS_ROOT = "OpenDocumentsSettings";
  private const string PROJECT_EXPLORER_SETTINGS_FILE_NAME = "ProjectExplorerSettings.settings";
  private const string OPEN_DOCUMENTS_SETTINGS_FILE_NAME = "OpenDocumentsSettings.settings";
  private const string PROJECT_EXPLORER_NODE_ELEMENT_NAME = "Node";
  private const string OPEN_DOCUMENT_ELEMENT_NAME = "OpenDocument";
  private const string NODE_ELEMENT_PATH_ATTR_NAME = "path";
  private const string NODE_ELEMENT_IS_EXPANDED_ATTR_NAME = "isExpanded";
  private const string OPEN_DOCUMENT_ID_ATTR_NAME = "id";
  private const string OPEN_DOCUMENT_ACTIVE_ATTR_NAME = "active";

  /// <summary>
  /// Root against which every settings path of this project is combined.
  /// </summary>
  private readonly string m_projectDirectory;

  /// <summary>
  /// Cache for GetStructuredDocumentSettings. Entries are only ever added, never removed.
  /// </summary>
  private readonly Dictionary<Guid, StructuredDocumentUserSettings> m_structuredDocuments = new();
}
