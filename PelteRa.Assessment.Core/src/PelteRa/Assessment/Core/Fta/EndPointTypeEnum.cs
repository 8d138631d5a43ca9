/*
 * Four end-point kinds with fixed values zero through three.
 */
namespace PelteRa.Assessment.Core.Fta;

public enum EndPointTypeEnum
{
    Normal = 0,
    LinkedTree = 1,
    Software = 2,
    FmeaSink = 3,
}
