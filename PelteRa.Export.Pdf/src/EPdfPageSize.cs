namespace PelteRa.Export.Pdf;

/// <summary>
/// The paper size of an exported PDF; A4 is 0, so it is the default value.
/// </summary>
public enum EPdfPageSize
{
   A4 = 0,
   Letter = 1
}
