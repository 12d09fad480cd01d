/*
 * Application ids, mostly from 32768 up. KGCFloorTerminalCom and KGCIF share 32770 with
 * AccessControl, and ControllerGroupInterfaceCom and RCGIF share 32768 with DestinationCall, so
 * parsing or printing cannot tell aliases apart.
 */
namespace Veldadex.Messages.Enums
{
    /// <summary>
    /// Define what App the message came from defined by the KDS-33-494-D Table 1
    /// </summary>
    public enum VeldadexAppId : ushort
    {
        Undefined = 0,
        DestinationCall = 32768,
        ParameterStorage = 32769,
        AccessControl = 32770,
        Kmp = 32772,
        EmcTcp = 32773,
        DiscoveryProtocol = 32775,
        ServiceTool = 32776,
        DriveSim = 36865,
        DbgClient = 36866,
        GroupLiftProtocol = 40960,
        CallGiving = 40961,
        GcTestTools = 40962,
        SimulatorProtocol = 40963,
        KGCFloorTerminalCom = AccessControl,
        KGCIF = AccessControl,
        ControllerGroupInterfaceCom = DestinationCall,
        RCGIF = DestinationCall
    }
}
