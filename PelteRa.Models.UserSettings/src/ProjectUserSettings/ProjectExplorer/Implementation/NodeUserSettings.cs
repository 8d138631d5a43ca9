/*
 * Immutable state of one project explorer node: its path and whether it is expanded.
 * ProjectUserSettings builds these when loading and reads them when saving.
 */
namespace PelteRa.Models.UserSettings.ProjectUserSettings.ProjectExplorer.Implementation;

public class NodeUserSettings : INodeUserSettings
{
  //****************************************************************************
  public bool IsExpanded { get; }
  public string Path { get; }

  //****************************************************************************
  public NodeUserSettings(bool isExpanded, string path)
  {
    IsExpanded = isExpanded;
    Path = path;
  }

  //############################################################################
}
