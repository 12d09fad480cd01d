/*
 * Converts an open-DOP request between typed fields and a flat byte layout read from the given
 * offset. The layout is DopId, FloorId, Timeout, a 16-byte UserId, an open count, then one 4-byte
 * entry per open. ToByteArray writes the same fields in the same order, and Size reports 23 fixed
 * bytes plus four per open. The value constructor packs a user id and a card number into UserId,
 * and ToString splits each open into its floor and door flags.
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
    /// An OpenDop structure as defined in KTP/KDS 33-918 Table 69
    /// </summary>
    /// <remarks>This message will have a fixed veldadex message type of AccessControl (32771) and application type of AccessControl (32770)</remarks>
    public class OpenDop : VeldadexDataMessage
    {
        #region Constructors
        public OpenDop()
            : base(AppMsgType.OpenDop, VeldadexAppId.AccessControl, VeldadexMessageType.AccessControl)
        {
            Opens = new List<uint>();
        }

        public OpenDop(byte dopId, ushort floorId, uint userId, long cardNum, IEnumerable<uint> opens)
            : base(AppMsgType.OpenDop, VeldadexAppId.AccessControl, VeldadexMessageType.AccessControl)
        {
            DopId = dopId;
            FloorId = floorId;
            Timeout = 10000;

            // The user id is shifted above bit 64 and OR-ed with the card number, so userId 5 and
            // cardNum 7 give 5·2^64 + 7.
            BigInteger tempCardNum = new BigInteger(cardNum);
            BigInteger tempUserId = new BigInteger(userId);
            UserId = tempUserId << 64 | tempCardNum;

            // Any sequence that is not a list is materialised once, so it is not enumerated twice.
            // A null sequence throws from ToList. Opens gets a new list either way, and a count
            // above 65535 wraps in the cast: 65536 becomes 0.
            var openList = opens as IList<uint> ?? opens.ToList();
            NoOfOpens = (ushort)openList.Count();
            Opens = openList.ToList();
        }

        public OpenDop(byte[] buffer, int offset = 20)
            : base(AppMsgType.OpenDop, VeldadexAppId.AccessControl, VeldadexMessageType.AccessControl)
        {
            // Dop Id (1 byte)
            DopId = buffer[offset];

            // Floor ID (2 bytes)
            FloorId = System.BitConverter.ToUInt16(buffer, offset + 1);
            Timeout = System.BitConverter.ToUInt16(buffer, offset + 3);
            // BigInteger reads these 16 bytes as little-endian two's complement.
            UserId = new BigInteger(buffer.Skip(5 + offset).Take(16).ToArray());
            NoOfOpens = System.BitConverter.ToUInt16(buffer, offset + 21);

            Opens = new List<uint>();
            // Only the open entries are length-checked; a buffer shorter than the fixed 23 bytes
            // throws. An entry past the end is logged and stored as 0, so Opens always ends with
            // NoOfOpens entries.
            for (int i = 0; i < NoOfOpens; i++)
            {
                // dop open structure out of range detection
                int index = offset + 23 + (i * 4);
                if (buffer.Length >= index + 4)
                {
                    Opens.Add(System.BitConverter.ToUInt32(buffer, index));
                }
                else
                {
                    System.Console.WriteLine("Error Decoding OpenDop - Open count doesn't match buffer size");
                    Opens.Add(0);
                }
            }
        }
        #endregion

        #region Data Accessors And Mutators
        public byte DopId { get; set; }
        public ushort FloorId { get; set; }
        public ushort Timeout { get; set; }
        public BigInteger UserId { get; set; }
        public ushort NoOfOpens { get; set; }
        public List<uint> Opens { get; set; }
        #endregion

        #region Public Methods
        public override uint Size()
        {
            return (uint)(23 + (Opens != null ? Opens.Count * 4 : 0));
        }

        public override byte[] ToByteArray()
        {
            var buffer = new List<byte>();

            buffer.Add(DopId);
            buffer.Add(FloorId);
            buffer.Add(Timeout);
            buffer.Add(UserId);
            // NoOfOpens is written as stored, not from Opens.Count, so whoever changes Opens must
            // update it as well.
            buffer.Add(NoOfOpens);
            foreach (uint open in Opens)
            {
                buffer.Add(open);
            }
            return buffer.ToArray();
        }

        public override string ToString()
        {
            var ret = new StringBuilder();
            ret.Append($"Floor: {FloorId}, Dop: {DopId}, User: {UserId.CardNumber()}/{UserId.DNAUserId()}, Timeout: {Timeout}, Opens: {NoOfOpens}\r\n");
            var doorList = new List<string>();
            // The loop indexes Opens up to NoOfOpens, so Opens must hold that many entries. Bit 24
            // flags DF, bit 25 flags DR and the low byte is the floor: 0x03000005 prints floor 5
            // with both flags.
            for (int i = 0; i < NoOfOpens; i++)
            {
                doorList.Clear();
                doorList.Add(((Opens[i] >> 24) & 0x1) == 1 ? "DF" : "");
                doorList.Add(((Opens[i] >> 25) & 0x1) == 1 ? "DR" : "");

                ret.Append($"\t\t\t\t\tFloor: {Opens[i] & 0xFF}\t{ListToString(doorList)}\r\n");
            }
            return ret.ToString();
        }
        #endregion
    }
}
