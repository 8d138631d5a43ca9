/*
 * Holds the remembered project explorer node states. The list is mutable and starts empty.
 */
using System.Collections.Generic;

namespace PelteRa.Models.UserSettings.ProjectUserSettings.ProjectExplorer.Implementation;

public class ProjectExplorerUserSettings : IProjectExplorerUserSettings
{
  //****************************************************************************
  public List<INodeUserSettings> Nodes { get; } = new();
}
