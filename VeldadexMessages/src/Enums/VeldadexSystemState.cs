/*
 * System states whose values overlap between groups, so 1 means both Disconnected and NoCarCalls.
 */
namespace Veldadex.Messages.Enums
{
    public enum VeldadexSystemState : byte
    {
        Disconnected = 1,
        Connected = 2,
        Both = 3,
        NoCarCalls = 1,
        CarCallsRegistered = 2,
        HoldOpen = 2,
        EmergencyOneFloor = 3
    }
}
