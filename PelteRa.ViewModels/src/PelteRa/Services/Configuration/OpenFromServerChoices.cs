/*
 * Pairs a server URL with the local folder to save into.
 */
namespace PelteRa.Services.Configuration {

    public sealed record OpenFromServerChoices(string Url, string DestinationFolder);

}
