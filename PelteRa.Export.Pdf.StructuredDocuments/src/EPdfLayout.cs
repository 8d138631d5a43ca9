namespace PelteRa.Export.Pdf.StructuredDocuments
{
    /// <summary>
    /// Selects the PDF layout; Automatic is 0, so it is the default value.
    /// </summary>
    public enum EPdfLayout
    {
        Automatic = 0,
        Table = 1,
        Report = 2
    }
}
