/*
 * Holds the main window's geometry, its maximized state and a list of pane settings, and maps them
 * to a WorkspaceUserSettings XML root. The defaults are 800 by 600 at (100, 100), not maximized.
 * Loading takes each attribute that is present and keeps the default for any that is missing. It
 * then sets HasLayout and rebuilds the pane list. Saving writes the same attributes plus one Pane
 * child per pane. Reset restores the defaults and clears HasLayout, so callers can tell a restored
 * layout from defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;


namespace PelteRa.Models.UserSettings.Workspace.Implementation;

public sealed class WorkspaceUserSettings : IWorkspaceUserSettings
{
  //****************************************************************************
  public bool IsMaximized { get; set; } = false;
  public uint Width { get; set; } = 800;
  public uint Height { get; set; } = 600;
  public double Left { get; set; } = 100;
  public double Top { get; set; } = 100;
  public List<IPaneUserSettings> Panes { get; } = new List<IPaneUserSettings>();
  /// <summary>
  /// True only after a document with the expected root has been loaded. It goes back to false only
  /// through Reset.
  /// </summary>
  public bool HasLayout { get; private set; } = false;

  //****************************************************************************
  internal void Reset()
  {
    IsMaximized = false;
    Width = 800;
    Height = 600;
    Left = 100;
    Top = 100;
    Panes.Clear();
    HasLayout = false;
  }

  //****************************************************************************
  internal void LoadFromXml(XDocument workspaceXmlDocument)
  {
    XElement? xmlRoot = workspaceXmlDocument.Element(WORKSPACE_SETTINGS_ROOT_ELEMENT_NAME);

    // A document with a different root changes nothing, including HasLayout and the panes.
    if (xmlRoot is not null)
    {
      // Each missing attribute falls back to its default. A present but invalid value, such as
      // width="-5", which is not a valid uint, throws. That exception propagates, and fields
      // assigned before it keep their new values.
      IsMaximized = (bool?)xmlRoot.Attribute(WORKSPACE_IS_MAXIMIZED_ATTR_NAME) ?? false;
      Width = (uint?)xmlRoot.Attribute(WORKSPACE_WIDTH_ATTR_NAME) ?? 800;
      Height = (uint?)xmlRoot.Attribute(WORKSPACE_HEIGHT_ATTR_NAME) ?? 600;
      Left = (double?)xmlRoot.Attribute(WORKSPACE_LEFT_ATTR_NAME) ?? 100;
      Top = (double?)xmlRoot.Attribute(WORKSPACE_TOP_ATTR_NAME) ?? 100;

      HasLayout = true;

      Panes.Clear();

      foreach (XElement xmlPaneElement in xmlRoot.Elements(PANE_ELEMENT_NAME))
      {
        var paneSettings = new PaneUserSettings(xmlPaneElement);

        // The first Pane of each type wins: two Pane elements with the same type give one entry,
        // taken from the earlier element.
        if (!Panes.Any(p => p.Type == paneSettings.Type))
          Panes.Add(paneSettings);
      }
    }
  }

  //****************************************************************************
  internal void SaveToXml(XDocument workspaceXmlDocument)
  {
    XElement xmlRoot = new(WORKSPACE_SETTINGS_ROOT_ELEMENT_NAME,
      new XAttribute(WORKSPACE_IS_MAXIMIZED_ATTR_NAME, IsMaximized),
      new XAttribute(WORKSPACE_WIDTH_ATTR_NAME, Width),
      new XAttribute(WORKSPACE_HEIGHT_ATTR_NAME, Height),
      new XAttribute(WORKSPACE_LEFT_ATTR_NAME, Left),
      new XAttribute(WORKSPACE_TOP_ATTR_NAME, Top)
    );

    foreach (var pane in Panes)
      ((PaneUserSettings)pane).SaveToXml(xmlRoot);

    // An XDocument allows only one root element, so the target document must not already have one.
    workspaceXmlDocument.Add(xmlRoot);
  }

  //############################################################################
  private const string WORKSPACE_SETTINGS_ROOT_ELEMENT_NAME = "WorkspaceUserSettings";
  private const string WORKSPACE_HEIGHT_ATTR_NAME = "height";
  private const string WORKSPACE_WIDTH_ATTR_NAME = "width";
  private const string WORKSPACE_TOP_ATTR_NAME = "top";
  private const string WORKSPACE_LEFT_ATTR_NAME = "left";
  private const string WORKSPACE_IS_MAXIMIZED_ATTR_NAME = "isMaximized";
  private const string PANE_ELEMENT_NAME = "Pane";
}
