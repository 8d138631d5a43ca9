/*
 * Holds whether one pane type is hidden, and converts it to and from a Pane element. That element
 * carries the pane type in a type attribute and the hidden flag in isHidden. One constructor
 * builds the object from values, and the other reads it back from such an element.
 */
using Utilities.DotNet.XML;

using System.Xml.Linq;

namespace PelteRa.Models.UserSettings.Workspace.Implementation;

public class PaneUserSettings : IPaneUserSettings
{
  //****************************************************************************
  public bool IsHidden { get; set; }
  /// <summary>
  /// The type has no setter, so it is fixed at construction. WorkspaceUserSettings uses it as the
  /// key when dropping duplicate panes on load.
  /// </summary>
  public EPaneTypes Type { get; }

  //****************************************************************************
  internal void SaveToXml(XElement parentElement)
  {
    // Type is written as the enum's name and IsHidden as "true" or "false". These are the names
    // the XML constructor below reads back.
    XElement xmlPaneElement = new(PANE_ELEMENT_NAME,
      new XAttribute(PANE_TYPE_ATTR_NAME, Type),
      new XAttribute(PANE_IS_HIDDEN_ATTR_NAME, IsHidden)
    );

    // Appends rather than replaces, so each call adds a further Pane element to the parent.
    parentElement.Add(xmlPaneElement);
  }

  //****************************************************************************
  public PaneUserSettings(EPaneTypes type, bool isHidden = false)
  {
    Type = type;
    IsHidden = isHidden;
  }

  //****************************************************************************
  public PaneUserSettings(XElement xmlPaneElement)
  {
    IsHidden = xmlPaneElement.OptionalAttributeBool(PANE_IS_HIDDEN_ATTR_NAME, false);
    Type = xmlPaneElement.MandatoryAttributeEnum<EPaneTypes>(PANE_TYPE_ATTR_NAME, true);
  }

  //****************************************************************************
  //############################################################################
  private const string PANE_IS_HIDDEN_ATTR_NAME = "isHidden";
  private const string PANE_TYPE_ATTR_NAME = "type";

  private const string PANE_ELEMENT_NAME = "Pane";
}
