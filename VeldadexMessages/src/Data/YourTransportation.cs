/*
 * Decodes a transportation reply into typed fields from a fixed 35-byte layout that starts at the
 * offset, and can write those fields back in the same order. The terminal and call type are
 * ushorts. They are followed by a response byte, a 16-byte UserId, and single bytes for car, deck,
 * floors, sides and lobbies, with a ushort estimate at +28. AcuDataSize is read and written, but
 * AcuData is neither decoded nor encoded, so it stays null.
 */
using Veldadex.Messages.Enums;
using Veldadex.Messages.Extensions;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text;

namespace Veldadex.Messages.Data
{
    /// <summary>
    ///  A Your Transportation structure as defined in KDS33-494-D Table 2039
    /// </summary>
    /// <remarks>This message will have a fixed veldadex message type of DestinationCall (32768) and application type of DestinationCall (32768)</remarks>
    public class YourTransportation : VeldadexDataMessage
    {
        #region Constructors
        /// <summary>
        /// Only a decoding constructor exists.
        /// </summary>
        public YourTransportation(byte[] buffer, int offset = 20)
            : base(AppMsgType.YourTransportation, VeldadexAppId.DestinationCall, VeldadexMessageType.DestinationCall)
        {
            // Variables
            TerminalId = System.BitConverter.ToUInt16(buffer, offset);
            DestCallType = System.BitConverter.ToUInt16(buffer, offset + 2);
            ResponseCode = buffer[offset + 4];
            // GetRange throws when fewer than 16 bytes follow +5, and the bytes become a
            // little-endian two's complement BigInteger.
            UserId = new BigInteger(buffer.ToList().GetRange(offset + 5, 16).ToArray());
            ServingElevatorId = buffer[offset + 21];
            ServingDeckId = buffer[offset + 22];
            SourceFloor = buffer[offset + 23];
            SourceSide = buffer[offset + 24];
            DepartureLobby = buffer[offset + 25];
            DestFloor = buffer[offset + 26];
            DestSide = buffer[offset + 27];
            EstimatedTime = System.BitConverter.ToUInt16(buffer, offset + 28);
            TransferFloor = buffer[offset + 30];
            TransferSide = buffer[offset + 31];
            TransferLobby = buffer[offset + 32];
            VisualGuidanceId = buffer[offset + 33];
            // The last byte read is at +34, so the buffer needs offset + 35 bytes. The ushort
            // fields follow the machine's byte order through BitConverter.
            AcuDataSize = buffer[offset + 34];
        }
        #endregion Constructors

        #region Data Accessors And Mutators

        public ushort TerminalId { get; set; }
        public ushort DestCallType { get; set; }
        public byte ResponseCode { get; set; }
        public BigInteger UserId { get; set; }
        public byte ServingElevatorId { get; set; }
        public byte ServingDeckId { get; set; }
        public byte SourceFloor { get; set; }
        public byte SourceSide { get; set; }
        public byte DepartureLobby { get; set; }
        public byte DestFloor { get; set; }
        public byte DestSide { get; set; }
        public ushort EstimatedTime { get; set; }
        public byte TransferFloor { get; set; }
        public byte TransferSide { get; set; }
        public byte TransferLobby { get; set; }
        public byte VisualGuidanceId { get; set; }
        public byte AcuDataSize { get; set; }
        public List<byte> AcuData { get; set; }

        #endregion Data Accessors And Mutators

        #region Public Methods

        public override uint Size()
        {
            // The size is fixed: 2 + 2 + 1 + 16 bytes, seven single bytes, a 2-byte estimate and
            // five single bytes make 35, whatever AcuData holds.
            return 35;
        }

        public override byte[] ToByteArray()
        {
            var buffer = new List<byte>();

            buffer.Add(TerminalId);
            buffer.Add(DestCallType);
            buffer.Add(ResponseCode);
            buffer.Add(UserId);
            buffer.Add(ServingElevatorId);
            buffer.Add(ServingDeckId);
            buffer.Add(SourceFloor);
            buffer.Add(SourceSide);
            buffer.Add(DepartureLobby);
            buffer.Add(DestFloor);
            buffer.Add(DestSide);
            buffer.Add(EstimatedTime);
            buffer.Add(TransferFloor);
            buffer.Add(TransferSide);
            buffer.Add(TransferLobby);
            buffer.Add(VisualGuidanceId);
            // AcuDataSize is written without any AcuData bytes, which keeps the output at the 35
            // bytes Size reports.
            buffer.Add(AcuDataSize);

            return buffer.ToArray();
        }

        public override string ToString()
        {
            var ret = new StringBuilder();
            // Only the floors, terminal, response code, call type, estimate and user are printed;
            // the car, deck, sides, lobbies and transfer fields are left out.
            ret.Append($"Floor: {SourceFloor}, Terminal: {TerminalId}, Dest Floor: {DestFloor}, RespCode: {ResponseCode}, DestCallType: {DestCallType}, Estimate: {EstimatedTime},  User:{UserId.CardNumber()}/{UserId.DNAUserId()}\r\n");
            return ret.ToString();
        }
        #endregion Public Methods
    }
}
