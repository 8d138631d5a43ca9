/*
 * Holds the custom data-format name for the application's rich text.
 */
namespace PelteRa.ViewModels.Common.RichText;

public static class CustomDataFormats
{
    public const string RichText = "PelteRa.RichText";
}
