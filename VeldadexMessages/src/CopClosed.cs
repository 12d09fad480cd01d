using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Veldadex.Messages
{
    // CopClosed - message data for a car call closed message
    public class CopClosed : VeldadexDataMessage
    {
        /// <summary>
        /// Decoded only; no constructor builds a CopClosed from field values, so the getter-only
        /// properties are set once from the buffer.
        /// </summary>
        public byte ElevatorId { get; }
        public byte GroupId { get; }
        public byte TimeOutExceeded { get; }
        public ushort DestinationFloor { get; }
        public byte Reserved { get; }
        public BigInteger UserId { get; }
        public byte Sides { get; }
        /// <summary>
        /// Each side flag is a single bit of Sides, tested against the matching VeldadexFloorSides
        /// value.
        /// </summary>
        public bool DstFront
        {
            get { return (Sides & (byte)VeldadexFloorSides.DestinationFront) == (byte)VeldadexFloorSides.DestinationFront; }
        }

        public bool DstRear
        {
            get { return (Sides & (byte)VeldadexFloorSides.DestinationRear) == (byte)VeldadexFloorSides.DestinationRear; }
        }

        public bool DstUndefined
        {
            get { return (Sides & (byte)VeldadexFloorSides.DestinationUndefined) == (byte)VeldadexFloorSides.DestinationUndefined; }
        }

        public bool SrcFront
        {
            get { return (Sides & (byte)VeldadexFloorSides.SourceFront) == (byte)VeldadexFloorSides.SourceFront; }
        }

        public bool SrcRear
        {
            get { return (Sides & (byte)VeldadexFloorSides.SourceRear) == (byte)VeldadexFloorSides.SourceRear; }
        }

        public bool SrcUndefined
        {
            get { return (Sides & (byte)VeldadexFloorSides.SourceUndefined) == (byte)VeldadexFloorSides.SourceUndefined; }
        }

        /// <summary>
        /// Decode A car call close message from a received buffer
        /// </summary>
        /// <param name="buffer">Refecived buffer</param>
        /// <param name="offset">Optional offset into buffer - default is offset into data of request header (20 bytes)</param>
        public CopClosed(byte[] buffer, int offset = 20) : base(AppMsgType.CopClosed)
        {
            ElevatorId = buffer[offset];
            GroupId = buffer[offset + 1];
            TimeOutExceeded = buffer[offset + 2];
            // BitConverter reads in machine byte order, which is little-endian on the usual .NET
            // Framework hosts.
            DestinationFloor = BitConverter.ToUInt16(buffer, offset + 3);
            Reserved = buffer[offset + 5];
            // The 16 user id bytes are read as a little-endian two's-complement BigInteger, so a
            // set top bit in the last byte gives a negative value.
            UserId = new BigInteger(buffer.ToList().GetRange(offset + 6, 16).ToArray());
            // Sides follows the 16-byte user id, at offset 22, where the serializer writes it.
            Sides = buffer[offset + 22];
        }

        /// <summary>
        /// Message size
        /// </summary>
        /// <returns>Message body size</returns>
        public override uint Size() => 23;

        /// <summary>
        /// Convert to byte array
        /// </summary>
        /// <returns>Byte serialized object</returns>
        public override byte[] ToByteArray()
        {
            // Written fields run back to back (3 bytes, 2-byte floor, reserved, 16-byte id,
            // sides), so Sides lands at body offset 22, where the decoder reads it.
            var byteCollection = new List<byte> { ElevatorId, GroupId, TimeOutExceeded };
            byteCollection.Add(DestinationFloor);
            byteCollection.Add(Reserved);
            byteCollection.Add(UserId);
            byteCollection.Add(Sides);

            return byteCollection.ToArray();
        }
    }
}
