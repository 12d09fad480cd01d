/*
 * Decodes an access-control CopClosed data record from a received buffer and writes it back in the
 * same 23-byte layout: elevator, group and time-out bytes, a 2-byte floor, a reserved byte, a
 * 16-byte user id and a sides bit mask. The boolean properties each test one bit of that mask.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

using Veldadex.Messages.Enums;
using Veldadex.Messages.Extensions;

namespace Veldadex.Messages.Data {
    public class CopClosed : VeldadexDataMessage {
		public byte ElevatorId              {get;}
        public byte GroupId                 {get;}
        public byte TimeOutExceeded         {get;}
        public ushort DestinationFloor      {get;}
        public byte Reserved                {get;}
        public BigInteger UserId            {get;}
        public byte Sides                   {get;}
        /// <summary>
        /// Bits 0 to 2 flag the destination side and bits 3 to 5 the source side; Sides 0b00001001
        /// sets DstFront and SrcFront.
        /// </summary>
        public bool DstFront                => (Sides & 0b00000001) == 0b00000001;
        public bool DstRear                 => (Sides & 0b00000010) == 0b00000010;
        public bool DstUndefined            => (Sides & 0b00000100) == 0b00000100;
        public bool SrcFront                => (Sides & 0b00001000) == 0b00001000;
        public bool SrcRear                 => (Sides & 0b00010000) == 0b00010000;
        public bool SrcUndefined            => (Sides & 0b00100000) == 0b00100000;
        
        /// <summary>
        /// The default offset 20 skips the 20-byte sub header 1, which VeldadexMessage reads from
        /// offset 0 of the same buffer.
        /// </summary>
        public CopClosed(byte[] buffer, int offset = 20) : base(AppMsgType.CopClosed, VeldadexAppId.AccessControl, VeldadexMessageType.AccessControl) {
            ElevatorId          = buffer[offset];
            GroupId             = buffer[offset + 1];
            TimeOutExceeded     = buffer[offset + 2];
            DestinationFloor    = BitConverter.ToUInt16(buffer, offset + 3);
            Reserved            = buffer[offset + 5];
            // The 16 bytes are read as little-endian two's complement, so a last byte of 0x80 or
            // more gives a negative UserId.
            UserId              = new BigInteger(buffer.ToList().GetRange(offset + 6, 16).ToArray());
            Sides               = buffer[offset + 22];
        }
        /// <summary>
        /// 3 single bytes + 2 floor + 1 reserved + 1 sides = 7, plus the 16 user id bytes.
        /// </summary>
        public override uint Size() =>
		    7 + 16;

        public override byte[] ToByteArray() {
            var result = new List<byte>() {
                ElevatorId,
                GroupId,
                TimeOutExceeded
            };

            

            result.Add(DestinationFloor);
            result.Add(Reserved);
            result.Add(UserId);
            result.Add(Sides);
            

            return result.ToArray();
        }
    }
}
