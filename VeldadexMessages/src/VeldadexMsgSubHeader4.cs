/*
 * Holds a 14-byte sub-header: a 2-byte AppMsgType, a 4-byte MsgId at offset 2 and an 8-byte UTC
 * Windows file time at offset 6. It is parsed from a buffer or created for sending, and written
 * back in that order.
 */
using System;
using System.Collections.Generic;

namespace Veldadex.Messages
{
    public class VeldadexMsgSubHeader4 : VeldadexHeaderBase
    {
        public const int Size = 14;

        public AppMsgType AppMsgType;

        public uint MsgId;

        public long TimeStamp;

        public VeldadexMsgSubHeader4(uint msgId)
        {
            // The type is the number 0x8003 of VeldadexMessageType.AccessControl cast to
            // AppMsgType, which has no member with that value.
            AppMsgType = (AppMsgType)VeldadexMessageType.AccessControl;
            MsgId = msgId;
            TimeStamp = DateTime.Now.ToFileTimeUtc();
        }

        public VeldadexMsgSubHeader4(byte[] Message, int offset = 0)
        {
            AppMsgType = (AppMsgType)BitConverter.ToUInt16(Message, offset);
            MsgId = BitConverter.ToUInt32(Message, offset + 2);
            TimeStamp = BitConverter.ToInt64(Message, offset + 6);
        }

        public override byte[] ToByteArray()
        {
            List<byte> bytes = new List<byte>();
            bytes.Add(AppMsgType);
            bytes.Add(MsgId);
            bytes.Add(TimeStamp);
            return bytes.ToArray();
        }
    }
}
