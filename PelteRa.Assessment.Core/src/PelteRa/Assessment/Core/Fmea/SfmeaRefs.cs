/*
 * Holds minus one as the no-reference id sentinel.
 */
namespace PelteRa.Assessment.Core.Fmea;

public static class SfmeaRefs
{
    public const int NoRefId = -1;
}
