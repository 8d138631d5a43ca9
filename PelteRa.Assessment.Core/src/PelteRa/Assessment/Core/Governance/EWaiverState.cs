/*
 * Six waiver states with fixed values zero through five.
 */
namespace PelteRa.Assessment.Core.Governance;

public enum EWaiverState
{
    Pending = 0,
    Granted = 1,
    Denied = 2,
    Revoked = 3,
    Expired = 4,
    Consumed = 5,
}
