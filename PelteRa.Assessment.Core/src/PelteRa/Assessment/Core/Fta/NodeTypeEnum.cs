/*
 * Four node kinds with fixed values; Conjunctive is three.
 */
namespace PelteRa.Assessment.Core.Fta;

public enum NodeTypeEnum
{
    Disjunctive = 0,
    Diagnosed = 1,
    EndPoint = 2,
    Conjunctive = 3,
}
