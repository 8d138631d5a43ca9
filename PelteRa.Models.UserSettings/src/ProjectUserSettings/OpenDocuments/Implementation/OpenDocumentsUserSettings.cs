/*
 * Mutable holder for the ordered list of open document ids and the id of the active one, if any.
 */
using System.Collections.Generic;

namespace PelteRa.Models.UserSettings.ProjectUserSettings.OpenDocuments.Implementation;

public class OpenDocumentsUserSettings : IOpenDocumentsUserSettings
{
  //###############################################################
  public List<string> OpenDocuments { get; } = new();
  public string? ActiveDocument { get; set; }
}
