namespace PelteRa.Export.Pdf.StructuredDocuments
{
    /// <summary>
    /// Page orientation for the export; Automatic is 0, so it is the default value.
    /// </summary>
    public enum EPdfOrientation
    {
        Automatic = 0,
        Portrait = 1,
        Landscape = 2
    }
}
