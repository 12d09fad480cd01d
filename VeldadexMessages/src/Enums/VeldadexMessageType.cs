/*
 * Message type ids, several of them aliases: ReliableRequest equals AccessControl (32771) and
 * Unreliable equals HeartBeat. ReliableResponse takes the top ushort value, 0xFFFF.
 */
namespace Veldadex.Messages.Enums
{
    public enum VeldadexMessageType : ushort
    {
        Undefined = 0,
        DestinationCall = 32768,
        ParameterStorage = 32769,
        HeartBeat = 32770,
        AccessControl = 32771,
        Kmp = 32772,
        EmcTcp = 32773,
        VersionNegotiation = 40960,
        EmcTestTool = 40961,
        KGCFloorTerminalCom = AccessControl,
        ControllerGroupInterfaceCom = DestinationCall,
        Unreliable = HeartBeat,
        ReliableRequest = AccessControl,
        ReliableNotification = DestinationCall,
        ReliableResponse = 0xFFFF
    }
}
