/*
 * Unknown is 0, so an unset outcome reads as Unknown.
 */
namespace ElteLix.PrintAgent.Contracts
{
    public enum DeviceMonitorOutcome
    {
        Unknown = 0,
        Confirmed = 1,
        Suspicious = 2,
        Replaced = 3,
        
    }
}
