namespace Veldadex.Messages
{
    /// <summary>
    /// Written on the wire as 2 bytes. The values from 1 to 11 and the values 102 and 150 select
    /// the body class in VeldadexMessage.
    /// </summary>
    public enum AppMsgType : ushort
    {
        /// <summary>
        /// Undefined value
        /// </summary>
        Undefined = 0,
        /// <summary>
        /// DOP to COP, DOP global default mask
        /// </summary>
        DopGlobalDefaultMask = 1,
        /// <summary>
        /// COP to DOP, COP global mask
        /// </summary>
        CopGlobalDefaultMask = 2,
        /// <summary>
        /// DOP to COP, default AC mask, specific DOP
        /// </summary>
        DopDefaultMask = 3,
        /// <summary>
        /// COP to DOP, reserved DOP
        /// </summary>
        OpenDop = 4,
        /// <summary>
        /// COP to DOP, COP default mask
        /// </summary>
        CopDefaultMask = 5,
        /// <summary>
        /// DOP to COP, COP reservation
        /// </summary>
        OpenCop = 6,
        /// <summary>
        /// DOP to COP, DOP mask
        /// </summary>
        DopClosed = 7,
        /// <summary>
        /// COP to DOP, COP mask
        /// </summary>
        CopClosed = 8,
        /// <summary>
        /// Acknowledges any received message to given DOP
        /// </summary>
        DopMessage = 9,
        /// <summary>
        /// DOP to COP, default AC mask, specific DOP and call types
        /// </summary>
        DopDefaultMaskWithCallTypes = 10,
        /// <summary>
        /// COP to DOP, reserved DOP for call type
        /// </summary>
        OpenDopWithCallTypes = 11,
		
		/// <summary>
		/// rejection
		/// </summary>
		Disconnect = 102,
        
        /// <summary>
        /// Message status response
        /// </summary>
        StatusResponse = 150,

        /// <summary>
        /// Not sent in any sub-header. VeldadexMessage reports it for messages that carry a
        /// VeldadexMsgSubHeader3, and it marks heartbeat data bodies.
        /// </summary>
        HeartBeat = 32770
    }

    public enum DisconnectReason
    {
        /// <summary>
        /// Default for COP. Controller has sent a disconnect request but it doesn't contain a reason.
        /// The controller only disconnects and completely ignores all REQUEST and GIVE messages. This
        /// is to simulate network errors when they can't be otherwise simulated.
        /// </summary>
        Unknown = 0,

        HostShuttingDown = 1,

        SessionEnd = 2,

        NoHeartBeat = 3,

        TooManyInvalidMessages = 4,

        BandwidthAbuse = 5,
    }

    /// <summary>
    /// Sent in bytes 5–6 of the main header. Only AccessControl is parsed any further.
    /// </summary>
    public enum VeldadexAppId : ushort
    {
        Undefined = 0,
        DestinationCall = 0x8000,
        ParameterStorage = 0x8001,
        AccessControl = 0x8002,
        Kmp = 0x8004,
        EmcTcp = 0x8005,

        DiscoveryProtocol = 0x8007,
        ServiceTool = 0x8008,
        DriveSim = 0x9001,
        DbgClient = 0x9002,
        GroupLiftProtocol = 0xA000,
        CallGiving = 0xA001,
        GcTestTools = 0xA002,

        SimulatorProtocol = 0xA003,
    }

    /// <summary>
    /// Sent in bytes 7–8 of the main header. Note that HeartBeat here equals AccessControl in
    /// VeldadexAppId, so the two enums must not be mixed up.
    /// </summary>
    public enum VeldadexMessageType : ushort
    {
        Undefined = 0,
        DestinationCall = 0x8000,
        ParameterStorage = 0x8001,
        HeartBeat = 0x8002,
        AccessControl = 0x8003,
        Kmp = 0x8004,
        EmcTcp = 0x8005,
        VersionNegotiation = 0xA000,
        EmcTestTool = 0xA001
    }

    public enum VeldadexSystemState : byte
    {
        Disconnected = 1,

        Connected = 2,

        Both = 3,
    }

    /// <summary>
    /// Unknown (999) is never a received code. StatusCode() returns it when the message has no
    /// status body.
    /// </summary>
    public enum ResponseCode
    {
        Ok = 0,
        BackupGroup = 1,
        IllegalDopId = 2,
        IllegalDopFloor = 3,
        IllegalNoOfFloors = 4,
        IllegalTimeout = 5,
        IllegalNumberOfCalls = 6,
        IllegalSystemState = 7,
        IllegalValue = 8,
        MessageNotAccepted = 9,
        Unknown = 999,
    }
}
