/*
 * Stores a dock layout XML string in a per-user application data file. The string is wrapped in a
 * versioned PelteRaDockLayout element with the layout as CDATA. Loading unwraps it, and a missing
 * file, any load error, or a wrong root or version all count as no layout. ResetLayout removes the
 * file, so the next load returns null.
 */
using Utilities.DotNet.Files;
using Utilities.DotNet.Services;

using System;
using System.IO;
using System.Xml.Linq;

namespace PelteRa.Models.UserSettings.Workspace.Implementation;

public sealed class DockLayoutUserSettingsManager : AutoRegisteredGlobalService<IDockLayoutUserSettingsManager>, IDockLayoutUserSettingsManager
{
  //****************************************************************************
  public string? LoadLayoutXml()
  {
    try
    {
      // All exceptions become null, so an unreadable or corrupt file falls back to the caller's
      // default layout instead of failing.
      return File.Exists(m_layoutFilePath) ? Unwrap(XDocument.Load(m_layoutFilePath)) : null;
    }
    catch (Exception) { return null; }
  }

  //****************************************************************************
  public void SaveLayoutXml(string avalonDockLayoutXml)
  {
    FileUtilities.EnsureFilePathIsAvailable(m_layoutFilePath);
    Wrap(avalonDockLayoutXml).Save(m_layoutFilePath);
  }

  //****************************************************************************
  public void ResetLayout()
  {
    if (File.Exists(m_layoutFilePath))
      File.Delete(m_layoutFilePath);
  }

  //############################################################################
  public static XDocument Wrap(string avalonDockLayoutXml)
  {
    // CDATA keeps the layout's markup as a single text node rather than parsing it into child
    // elements.
    return new XDocument(
      new XElement(ROOT_ELEMENT_NAME,
        new XAttribute(VERSION_ATTRNAME, CURRENT_VERSION),
        new XCData(avalonDockLayoutXml)));
  }

  //****************************************************************************
  public static string? Unwrap(XDocument document)
  {
    XElement? root = document.Root;

    // Missing, non-integer or different versions are rejected: version="2" gives 2 != 1, and no
    // attribute gives null != 1, both returning null. root.Value returns the CDATA text.
    return root is null || root.Name != ROOT_ELEMENT_NAME || (int?)root.Attribute(VERSION_ATTRNAME) != CURRENT_VERSION
      ? null
      : root.Value;
  }

  //****************************************************************************
  public DockLayoutUserSettingsManager()
  {
    string appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    // Gives <ApplicationData>/PelteRa/Layout.config for the current user.
    m_layoutFilePath = Path.Combine(appDataFolder, APP_DATA_SUBDIRECTORY_NAME, LAYOUT_FILE_NAME);
  }

  //############################################################################
  private const string APP_DATA_SUBDIRECTORY_NAME = "PelteRa";
  private const string LAYOUT_FILE_NAME = "Layout.config";
  private const string ROOT_ELEMENT_NAME = "PelteRaDockLayout";
  private const string VERSION_ATTRNAME = "version";
  /// <summary>
  /// Raising this makes every file written with the old value load as null.
  /// </summary>
  private const int CURRENT_VERSION = 1;

  private readonly string m_layoutFilePath;
}
