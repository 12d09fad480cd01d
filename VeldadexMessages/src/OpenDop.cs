using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text;

namespace Veldadex.Messages
{
    /// <summary>
    ///  Application request to open elevator doors for specific dop and floor number
    /// </summary>
    public class OpenDop : VeldadexDataMessage
    {
        public byte DopId { get; set; }

        public ushort FloorId { get; set; }

        /// <summary>
        /// The default timeout is 10000; at the wire width of 2 bytes the maximum is 65535.
        /// </summary>
        public ushort Timeout { get; set; }

        public BigInteger UserId { get; set; }
    
        public ushort NoOfOpens { get; set; }

        public List<uint> Opens { get; set; }

        /// <summary>
        /// Create an empty version of Open Dop
        /// </summary>
        public OpenDop() : base(AppMsgType.OpenDop)
        {
            Opens = new List<uint>();
        }

        /// <summary>
        /// Construct Open Message for Destination Operation Panel (DOP)
        /// </summary>
        public OpenDop(byte dopId, ushort floorId, UInt32 userId, Int64 cardNum, IEnumerable<UInt32> opens) : base(AppMsgType.OpenDop)
        {
            DopId = dopId;
            FloorId = floorId;
            Timeout = 10000;
            var cn = new BigInteger(cardNum);
            var userIdBi = new BigInteger(userId);
            // The user id goes into bits 64 and up and the card number into the low 64 bits. A
            // negative card number sign-extends and sets the high bits too, overwriting the user
            // id.
            UserId = userIdBi << 64 | cn;
            // ToList copies the floors. A null opens throws.
            var floorList = (opens as IList<UInt32>) ?? opens.ToList();
            NoOfOpens = (ushort)floorList.Count();
            Opens = floorList.ToList();
        }

        /// <summary>
        /// Decode an Open DOP msg from a received buffer stream
        /// </summary>
        /// <param name="buffer">Refecived buffer</param>
        /// <param name="offset">Optional offset into buffer - default is offset into data of request header (20 bytes)</param>
        public OpenDop(byte[] buffer, int offset = 20) : base(AppMsgType.OpenDop)
        {
            DopId = buffer[offset];
            FloorId = BitConverter.ToUInt16(buffer, offset + 1);
            Timeout = BitConverter.ToUInt16(buffer, offset + 3);
            // The id field begins at offset + 5, after panel id, 2-byte floor and 2-byte timeout.
            UserId = new BigInteger(buffer.Skip(5+offset).Take(16).ToArray());
            NoOfOpens = BitConverter.ToUInt16(buffer, offset + 21);
            Opens = new List<uint>();
            // A short buffer logs a message and pads with 0, so Opens always has NoOfOpens
            // entries.
            for (var i = 0; i < NoOfOpens; i++)
            {
                var openOffset = offset + 23 + i * 4;
                if (buffer.Length >= openOffset + 4)
                    Opens.Add(BitConverter.ToUInt32(buffer, openOffset));
                else
                {
                    Console.WriteLine("Error Decoding OpenDop - Open count doesn't match buffer size");
                    Opens.Add(0);
                }
            }
        }

        /// <summary>
        /// Message size
        /// </summary>
        /// <returns>Message body size</returns>
        public override uint Size() => (uint)(23 + (Opens?.Count ?? 0) * 4);

        /// <summary>
        /// Convert to byte array
        /// </summary>
        /// <returns>Byte serialized object</returns>
        public override byte[] ToByteArray()
        {
            var byteCollection = new List<byte>();

            byteCollection.Add(DopId);
            byteCollection.Add(FloorId);
            byteCollection.Add(Timeout);
            byteCollection.Add(UserId);
            byteCollection.Add(NoOfOpens);
            foreach (UInt32 open in Opens)
                byteCollection.Add(open);

            return byteCollection.ToArray();
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append($"Floor: {FloorId}, Dop: {DopId}, User: {UserId.CardNumber()}/{UserId.DNAUserId()}, Timeout: {Timeout}, Opens: {NoOfOpens}\r\n");

            var floorAccess = new List<string>();
            for (int i = 0; i < NoOfOpens; i++)
            {
                floorAccess.Clear();
                // Each open holds the floor in its low byte and the front and rear destination
                // flags in bits 24 and 25.
                floorAccess.Add(((Opens[i] >> 24) & 1) == 1 ? "DF" : "");
                floorAccess.Add(((Opens[i] >> 25) & 1) == 1 ? "DR" : "");
                sb.Append($"\t\t\t\t\tFloor: {Opens[i] & 0xff}\t{ListToString(floorAccess)}\r\n");
            }

            return sb.ToString();
        }
    }
}
