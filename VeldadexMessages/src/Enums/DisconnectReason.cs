/*
 * Lists disconnect reasons; NormalShutDown and HeartBeatMissed are aliases that share the values 1
 * and 3.
 */
namespace Veldadex.Messages.Enums
{
    public enum DisconnectReason
    {
        Unknown = 0,
        HostShuttingDown = 1,
        SessionEnd = 2,
        NoHeartBeat = 3,
        TooManyInvalidMessages = 4,
        BandwidthAbuse = 5,
        NormalShutDown = HostShuttingDown,
        HeartBeatMissed = NoHeartBeat
    }
}
