using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Veldadex.Messages
{
    /// <summary>
    ///  Application request to open elevator doors for specific elevator and group number
    /// </summary>
    public class OpenCop : VeldadexDataMessage
    {
        public byte ElevatorId { get; set; }

        public byte GroupId { get; set; }

        public ushort Timeout { get; set; }

        /// <summary>
        /// Sent as 16 bytes; values needing more than 16 bytes would overflow the fixed field
        /// width.
        /// </summary>
        public BigInteger UserId { get; set; }
    
        /// <summary>
        /// Written separately from Opens; the value constructor keeps it equal to Opens.Count, but
        /// setting either property alone lets them disagree.
        /// </summary>
        public ushort NoOfOpens { get; set; }

        public List<uint> Opens { get; set; }

        /// <summary>
        /// Construct an empty version of Open Cop
        /// </summary>
        public OpenCop() : base(AppMsgType.OpenCop)
        {
            Opens = new List<UInt32>();
        }

        /// <summary>
        /// Construct Open message for a Car Call (COP)
        /// </summary>
        public OpenCop(byte elId, byte groupId, UInt32 userId, IEnumerable<UInt32> opens) : base(AppMsgType.OpenCop)
        {
            ElevatorId = elId;
            GroupId = groupId;
            // The default timeout is 10000; at the wire width of 2 bytes the maximum is 65535.
            Timeout = 10000;
            UserId = new BigInteger(userId);
            // ToList copies the floors, so later changes by the caller do not reach Opens. A null
            // opens throws.
            var floorList = (opens as IList<UInt32>) ?? opens.ToList();
            NoOfOpens = (ushort)floorList.Count();
            Opens = floorList.ToList();
        }

        /// <summary>
        /// Decode a COP Open msg from a received buffer stream
        /// </summary>
        /// <param name="buffer">Refecived buffer</param>
        /// <param name="offset">Optional offset into buffer - default is offset into data of request header (20 bytes)</param>
        public OpenCop(byte[] buffer, int offset = 20) : base(AppMsgType.OpenCop)
        {
            ElevatorId = buffer[offset];
            GroupId = buffer[offset + 1];
            Timeout = BitConverter.ToUInt16(buffer, offset + 2);
            // A short buffer gives fewer than 16 bytes here rather than an error.
            UserId = new BigInteger(buffer.Skip(offset + 4).Take(16).ToArray());
            NoOfOpens = BitConverter.ToUInt16(buffer, offset + 20);
            Opens = new List<UInt32>();
            // A short buffer logs a message and pads with 0, so Opens always has NoOfOpens
            // entries.
            for (var i = 0; i < NoOfOpens; i++)
            {
                var openOffset = offset + 22 + i * 4;
                if (buffer.Length >= openOffset + 4)
                    Opens.Add(BitConverter.ToUInt32(buffer, openOffset));
                else
                {
                    Console.WriteLine("Error Decoding OpenCop - Open count doesn't match buffer size");
                    Opens.Add(0);
                }
            }

        }

        /// <summary>
        /// Message size
        /// </summary>
        /// <returns>Message body size</returns>
        public override uint Size() => (uint)(22 + (Opens?.Count ?? 0) * 4);

        /// <summary>
        /// Convert to byte array
        /// </summary>
        /// <returns>Byte serialized object</returns>
        public override byte[] ToByteArray()
        {
            var byteCollection = new List<byte>();

            byteCollection.Add(ElevatorId);
            byteCollection.Add(GroupId);
            byteCollection.Add(Timeout);
            byteCollection.Add(UserId);
            byteCollection.Add(NoOfOpens);
            // Opens must not be null here, unlike the Size call above it, which allows null.
            foreach (UInt32 open in Opens)
                byteCollection.Add(open);

            return byteCollection.ToArray();
        }
    }
}
