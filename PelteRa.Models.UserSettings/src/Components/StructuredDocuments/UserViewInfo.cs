/*
 * Holds a view's optional name and its columns as id and width pairs.
 */
using System.Collections.Generic;

namespace PelteRa.Models.UserSettings.Components.StructuredDocuments
{
  public sealed record UserViewInfo
  (
    string? Name,
    IReadOnlyList<(string Id, double Width)> Columns
  );
}
