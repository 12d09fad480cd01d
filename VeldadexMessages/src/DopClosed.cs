using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text;

namespace Veldadex.Messages
{
    // DopClosed - message data for a destination operating panel closed message
    public class DopClosed : VeldadexDataMessage
    {
        /// <summary>
        /// Decoded only; there is no constructor from field values.
        /// </summary>
        public byte DopId { get; }
        public ushort DopFloorId { get; }
        public byte TimeOutExceeded { get; }
        public ushort DestinationFloor { get; }
        public byte Reserved { get; }
        public byte Sides { get; }
        public BigInteger UserId { get; }
        public long TimeStamp { get; }
        public bool DstFront
        {
            get { return (Sides & (byte) VeldadexFloorSides.DestinationFront) == (byte) VeldadexFloorSides.DestinationFront; }
        }

        public bool DstRear
        {
            get { return (Sides & (byte) VeldadexFloorSides.DestinationRear) == (byte) VeldadexFloorSides.DestinationRear; }
        }

        public bool DstUndefined
        {
            get { return (Sides & (byte) VeldadexFloorSides.DestinationUndefined) == (byte) VeldadexFloorSides.DestinationUndefined; }
        }

        public bool SrcFront
        {
            get { return (Sides & (byte) VeldadexFloorSides.SourceFront) == (byte) VeldadexFloorSides.SourceFront; }
        }

        public bool SrcRear
        {
            get { return (Sides & (byte) VeldadexFloorSides.SourceRear) == (byte) VeldadexFloorSides.SourceRear; }
        }

        public bool SrcUndefined
        {
            get { return (Sides & (byte) VeldadexFloorSides.SourceUndefined) == (byte) VeldadexFloorSides.SourceUndefined; }
        }

        /// <summary>
        /// Decode A Dop close message from a received buffer
        /// </summary>
        /// <param name="buffer">Refecived buffer</param>
        /// <param name="offset">Optional offset into buffer - default is offset into data of request header (20 bytes)</param>
        public DopClosed(byte[] buffer, int offset = 20): base(AppMsgType.DopClosed)
        {
            DopId = buffer[offset];
            // Unlike CopClosed, the floor id is two bytes, so every later field shifts by one.
            DopFloorId = BitConverter.ToUInt16(buffer, offset + 1);
            TimeOutExceeded = buffer[offset + 3];
            DestinationFloor = BitConverter.ToUInt16(buffer, offset + 4);
            Reserved = buffer[offset + 6];
            Sides = buffer[offset + 7];
            // The 16-byte id begins right after Sides; CardNumber takes its low 64 bits and
            // DNAUserId the next 32.
            UserId = new BigInteger(buffer.ToList().GetRange(offset + 8, 16).ToArray());
            // The timestamp is the last 8 bytes, so a full body is 32 bytes, matching Size.
            TimeStamp = BitConverter.ToInt64(buffer, offset + 24);
        }

        /// <summary>
        /// Message size
        /// </summary>
        /// <returns>Message body size</returns>
        public override uint Size() => 32;

        /// <summary>
        /// Convert to byte array
        /// </summary>
        /// <returns>Byte serialized object</returns>
        public override byte[] ToByteArray()
        {
            // Encoding writes the fields in the same order and widths as the decoder, so a decoded
            // message re-encodes to the same 32 bytes.
            var byteCollection = new List<byte> { DopId };
            byteCollection.Add(DopFloorId);
            byteCollection.Add(TimeOutExceeded);
            byteCollection.Add(DestinationFloor);
            byteCollection.Add(Reserved);
            byteCollection.Add(Sides);
            byteCollection.Add(UserId);
            byteCollection.Add(TimeStamp);
            return byteCollection.ToArray();
        }

        /// <summary>
        ///     Convert to String
        /// </summary>
        /// <returns>Dop Floor as string</returns>
        public override string ToString()
        {
            var sb = new StringBuilder();

            // The bits tested here are fixed values, not the enum, so they must stay in step with
            // VeldadexFloorSides. Empty entries are dropped by ListToString.
            var sides = new List<string>();
            sides.Add((Sides & 1) == 1 ? "DF" : "");
            sides.Add((Sides & 2) == 2 ? "DR" : "");
            sides.Add((Sides & 4) == 4 ? "DU" : "");
            sides.Add((Sides & 8) == 8 ? "SF" : "");
            sides.Add((Sides & 16) == 16 ? "SR" : "");
            sides.Add((Sides & 32) == 32 ? "SU" : "");

            sb.Append($"Floor: {DopFloorId}, Dop: {DopId}, Dest Floor: {DestinationFloor}, Timeout: {TimeOutExceeded}, Sides: {ListToString(sides)}, User:{UserId.CardNumber()}/{UserId.DNAUserId()}\r\n");

            return sb.ToString();
        }
    }
}
