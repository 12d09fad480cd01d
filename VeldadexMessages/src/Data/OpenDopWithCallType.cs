/*
 * Converts an open-DOP request that carries one call type between typed fields and a byte layout.
 * The layout starts like OpenDop's: DopId, FloorId, Timeout and a 16-byte UserId. It then holds a
 * call-type count, the call type, a fixed call-data block and the open entries. ToByteArray writes
 * that block with the open count at +28 and the entries from +30, which is where the decoding
 * constructor reads them, so opens round-trip. Lifts exist only in memory and are neither written
 * nor decoded.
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
    /// An OpenDopWithCallType structure as defined in KDS33-494 Table 2286
    /// </summary>
    /// <remarks>This message will have a fixed veldadex message type of AccessControl (32771) and application type of AccessControl (32770)</remarks>
    public class OpenDopWithCallType : VeldadexDataMessage
    {
        #region Constructors
        public OpenDopWithCallType()
            : base(AppMsgType.OpenDopWithCallTypes, VeldadexAppId.AccessControl, VeldadexMessageType.AccessControl)
        {
            Opens = new List<uint>();
        }

        public OpenDopWithCallType(byte dopId, ushort floorId, uint userId, long cardNum, byte callType, IEnumerable<uint> opens, IEnumerable<byte> lifts = null)
            : base(AppMsgType.OpenDopWithCallTypes, VeldadexAppId.AccessControl, VeldadexMessageType.AccessControl)
        {
            DopId = dopId;
            FloorId = floorId;
            Timeout = 10000;

            BigInteger tempCardNum = new BigInteger(cardNum);
            BigInteger tempUserId = new BigInteger(userId);
            // Same packing as OpenDop: the user id sits above bit 64 and the card number below it.
            UserId = tempUserId << 64 | tempCardNum;

            // A null opens or lifts becomes an empty list, and otherwise the sequence is copied.
            // LiftCount wraps above 255 and NoOfOpens wraps above 65535 in their casts.
            Opens = new List<uint>();
            if (opens != null)
            {
                Opens = opens.ToList();
            }
            NoOfOpens = (ushort)Opens.Count();

            Lifts = new List<byte>();
            if (lifts != null)
            {
                Lifts = lifts.ToList();
            }
            LiftCount = (byte)Lifts.Count();

            CallType = callType;
            // Set to 1 because ToByteArray writes exactly one call-type block.
            NoOfCallTypes = 1;
        }

        /// <summary>
        /// this OpenDopWithCallType has one possible call type struct that could help use call a lift
        /// call groups are not past in DOP calls
        /// </summary>
        public OpenDopWithCallType(byte[] buffer, int offset = 20)
            : base(AppMsgType.OpenDopWithCallTypes, VeldadexAppId.AccessControl, VeldadexMessageType.AccessControl)
        {
            #region Decode from bytes
            // Offsets from offset: DopId +0, FloorId +1, Timeout +3, UserId +5 to +20, call-type
            // count +21, call type +22. Lifts and LiftCount are not decoded, so they stay null and
            // 0.
            DopId = buffer[offset];
            FloorId = System.BitConverter.ToUInt16(buffer, offset + 1);
            Timeout = System.BitConverter.ToUInt16(buffer, offset + 3);
            UserId = new BigInteger(buffer.Skip(offset + 5).Take(16).ToArray());
            NoOfCallTypes = buffer[21 + offset];
            CallType = buffer[offset + 22];

            byte AttrLength = buffer[23 + offset];

            byte callOverrideData = buffer[24 + offset];

            ushort EttMargin = System.BitConverter.ToUInt16(buffer, 25 + offset);
            // Opens are decoded only when the byte at +27 is 1, with the count at +28 and the
            // entries from +30. Otherwise Opens stays null and NoOfOpens stays 0, and Size,
            // ToByteArray and ToString all handle that.
            if (buffer[offset + 27] == 1)
            {
                NoOfOpens = System.BitConverter.ToUInt16(buffer, 28 + offset);
                Opens = new List<uint>();
                // A missing entry is logged and stored as 0, which keeps Opens.Count equal to
                // NoOfOpens.
                for (int i = 0; i < NoOfOpens; i++)
                {
                    // dop open structure out of range detection
                    int index = 30 + offset + (i * 4);
                    if (buffer.Length >= index + 4)
                    {
                        Opens.Add(System.BitConverter.ToUInt32(buffer, index));
                    }
                    else
                    {
                        System.Console.WriteLine("Error Decoding OpenDopWithCallType - Open count doesn't match buffer size");
                        Opens.Add(0);
                    }
                }
            }
            #endregion
        }
        #endregion

        #region Data Accessors And Mutators
        public byte DopId { get; set; }
        public ushort FloorId { get; set; }
        public ushort Timeout { get; set; }
        public BigInteger UserId { get; set; }
        public ushort NoOfOpens { get; set; }
        public List<uint> Opens { get; set; }
        public byte LiftCount { get; set; }
        public List<byte> Lifts { get; set; }
        public byte NoOfCallTypes { get; set; }
        public byte CallType { get; set; }
        #endregion

        #region Public Methods
        public override uint Size()
        {
            int callTypeSize = 8; // all the message after Attr Length - only one time attribute
            // The 22 covers DopId through the call-type count. With two opens the result is 22 + 8
            // + 8 = 38 bytes, matching ToByteArray.
            return (uint)(22 + callTypeSize + (Opens != null ? Opens.Count * 4 : 0));
        }

        public override byte[] ToByteArray()
        {
            byte Flag = 0;
            ushort Margin = 0;
            var buffer = new List<byte>();

            buffer.Add(DopId);
            buffer.Add(FloorId);
            buffer.Add(Timeout);
            buffer.Add(UserId);
            // NoOfCallTypes is written as stored; the constructor that takes values sets it to 1,
            // the one call-type block written below.
            buffer.Add(NoOfCallTypes);    // only one call type array
            buffer.Add(CallType);
            // Offsets +23 and +24 hold the constant 255 and then the flag 1.
            Flag = 255;
            buffer.Add(Flag);
            Flag = 1;  //ett margin follows
            buffer.Add(Flag);
            // The value counts what follows it: the 1-byte flag, the 2-byte margin and 4 bytes per
            // open, so two opens give 3 + 8 = 11.
            Margin = (ushort)(3 + (Opens != null ? Opens.Count * 4 : 0));// Call Data out length
            buffer.Add(Margin);
            Flag = 1; // absolute margin
            buffer.Add(Flag);
            // This margin is the open count, which the decoder reads back as NoOfOpens at +28.
            Margin = (ushort)(Opens != null ? Opens.Count : 0); // Ett Margin
            buffer.Add(Margin);
            if (Opens != null)
            {
                foreach (uint open in Opens)
                {
                    buffer.Add(open);
                }
            }
            return buffer.ToArray();
        }

        public override string ToString()
        {
            var ret = new StringBuilder();
            ret.Append($"Floor: {FloorId}, Dop: {DopId}, Timeout: {Timeout}, User: {UserId.CardNumber()}/{UserId.DNAUserId()}, CT Cnt: {NoOfCallTypes}, CT {CallType}, Opens: {NoOfOpens}\r\n");
            var doorList = new List<string>();
            // As in OpenDop, bit 24 flags DF, bit 25 flags DR and the low byte is the floor, and
            // NoOfOpens must not exceed Opens.Count.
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
