namespace Veldadex.Messages.Enums
{
    /// <summary>
    /// Defines the AppMsgType which is encoded in the application message header
    /// </summary>
    public enum AppMsgType : ushort
    {
        Undefined = 0,
        DopGlobalDefaultMask = 1,  // Kds33-494 Table 158
        CopGlobalDefaultMask = 2,  // Kds33-494 Table 153
        DopDefaultMask = 3,        // Kds33-494 Table 156
        OpenDop = 4,               // Kds33-494 Table 69
        CopDefaultMask = 5,        // Kds33-494 Table 150
        OpenCop = 6,               // Kds33-494 Table 145
        DopClosed = 7,             // Kds33-494 Table 77
        CopClosed = 8,             // Kds33-494 Table 137
        DopMessage = 9,
        DopDefaultMaskWithCallTypes = 10,  // Kds33-494 Table 2284
        OpenDopWithCallTypes = 11,         // Kds33-494 Table 2287
        Disconnect = 102,
        StatusResponse = 150,
        /// <summary>
        /// DestinationCall and YourTransportation reuse the values 1 and 2, so converting 1 or 2 to
        /// a name is ambiguous.
        /// </summary>
        DestinationCall = 1,
        YourTransportation = 2,
        RequestAck = StatusResponse,
        CopOpen = OpenCop,
        RCGIFDopCall = YourTransportation,
        KGCIFSystemState = DopClosed
    }
}
