namespace Veldadex.Messages.Enums
{
    /// <summary>
    ///  Defines the message types: KDS-33-494-D Table 2037 and Table 2031.
    /// </summary>
    public enum RcgifAppMsgType : ushort
    {
        /// <summary>
        /// These match the DestinationCall and YourTransportation values in AppMsgType.
        /// </summary>
        DestinationCall = 1,
        YourTransportation = 2,
    }
}
