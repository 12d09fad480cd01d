/*
 * Reads and writes the 9-byte main header that comes before the rest of each Veldadex message. It
 * holds one byte-order byte, a 4-byte total size, a 2-byte application id and a 2-byte message
 * type. BitConverter reads the numbers in the machine's byte order, and the stored MsgByteOrder
 * byte is not consulted. The constructors that build a header use the AccessControl application id
 * and the byte 0x81.
 */
using System;
using System.Collections.Generic;

namespace Veldadex.Messages
{
    public class VeldadexMsgHeader : VeldadexHeaderBase
    {
        public const int Size = 9;

        public byte MsgByteOrder;

        /// <summary>
        /// Total length in bytes, including these 9 header bytes.
        /// </summary>
        public uint MsgSize;

        public VeldadexAppId MsgAppId;

        public VeldadexMessageType MsgType;

        public VeldadexMsgHeader(byte[] message, int offset = 0)
        {
            MsgByteOrder = message[offset];
            MsgSize = BitConverter.ToUInt32(message, offset + 1);
            MsgAppId = (VeldadexAppId)BitConverter.ToUInt16(message, offset + 5);
            MsgType = (VeldadexMessageType)BitConverter.ToUInt16(message, offset + 7);
        }

        /// <summary>
        /// msgSize is the length after the main header, and 9 is added, so 28 gives a MsgSize of
        /// 37.
        /// </summary>
        public VeldadexMsgHeader(uint msgSize, VeldadexMessageType msgType = VeldadexMessageType.HeartBeat)
        {
            MsgByteOrder = 0x81;
            MsgSize = msgSize + Size;
            MsgAppId = VeldadexAppId.AccessControl;
            MsgType = msgType;
        }

        public VeldadexMsgHeader(VeldadexDataMessage dataMsg)
        {
            MsgByteOrder = 0x81;
            MsgAppId = VeldadexAppId.AccessControl;
            // Size and type as CreateMsgHeader frames the same message.
            MsgSize = BitConverter.ToUInt32(CreateMsgHeader(dataMsg), 1);
            MsgType = dataMsg.AppMsgType == AppMsgType.HeartBeat ? VeldadexMessageType.HeartBeat : VeldadexMessageType.AccessControl;
        }

        /// <summary>
        /// Computes the total size as 9 plus the sub-header length (8 for heartbeats, 20 otherwise)
        /// plus dataMsg.Size(). For a 12-byte access-control body that is 9 + 20 + 12 = 41.
        /// </summary>
        public static byte[] CreateMsgHeader(VeldadexDataMessage dataMsg)
        {
            List<byte> header = new List<byte>()
            {
                0x81
            };
            uint msgSize = Size;
            uint extSize = 0u;
            if (dataMsg.AppMsgType == AppMsgType.HeartBeat)
            {
                extSize = VeldadexMsgSubHeader3.Size;
            }
            else
            {
                extSize = VeldadexMsgSubHeader1.Size;
            }
            // The cast cuts the sum of body and sub-header to 16 bits before it is added to the 9.
            msgSize += (ushort)(dataMsg.Size() + extSize);
            header.Add(msgSize);
            header.Add((ushort)VeldadexAppId.AccessControl);
            header.Add(dataMsg.AppMsgType == AppMsgType.HeartBeat ? (ushort)VeldadexMessageType.HeartBeat : (ushort)VeldadexMessageType.AccessControl);
            return header.ToArray();
        }

        public override byte[] ToByteArray()
        {
            // Fields are appended in the order the parsing constructor reads them.
            List<byte> bytes = new List<byte>() { MsgByteOrder };
            bytes.Add(MsgSize);
            bytes.Add((ushort)MsgAppId);
            bytes.Add((ushort)MsgType);
            return bytes.ToArray();
        }
    }
}
