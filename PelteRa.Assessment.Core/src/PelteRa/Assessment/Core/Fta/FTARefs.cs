/*
 * Holds minus one as the sentinel for no source id.
 */
namespace PelteRa.Assessment.Core.Fta;

public static class FtaRefs
{
    public const int SourceId_NoId = -1;
}
