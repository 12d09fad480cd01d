/*
 * Holds the 20-byte sub-header of access-control messages. AppMsgType sits at offset 0, the major
 * and minor version at 2 and 3, MsgId at 4, RespId at 8 and a UTC Windows file time at 12. One
 * constructor parses it from a buffer, and another fills it for sending with version 1.1 and the
 * current time. CreateSubHeader1 produces the bytes directly without an instance.
 */
using System;
using System.Collections.Generic;

namespace Veldadex.Messages
{
    public class VeldadexMsgSubHeader1 : VeldadexHeaderBase
    {
        /// <summary>
        /// Size = 20 bytes
        /// </summary>
        public const int Size = 20;

        public const byte DefaultMajorVersion = 1;

        public const byte DefaultMinorVersion = 1;

        public AppMsgType AppMsgType;

        public byte MajorVersion;

        public byte MinorVersion;

        public uint MsgId;

        public uint RespId;

        /// <summary>
        /// Windows file time in UTC, which VeldadexMessage.TimeStamp converts with FromFileTimeUtc.
        /// </summary>
        public long TimeStamp;

        public VeldadexMsgSubHeader1(AppMsgType appMsgType, uint msgId, uint respId = 0)
        {
            AppMsgType = appMsgType;
            MajorVersion = DefaultMajorVersion;
            MinorVersion = DefaultMinorVersion;
            MsgId = msgId;
            RespId = respId;
            TimeStamp = DateTime.Now.ToFileTimeUtc();
        }

        public VeldadexMsgSubHeader1(byte[] Message, int offset = 0)
        {
            AppMsgType = (AppMsgType)BitConverter.ToUInt16(Message, offset);
            MajorVersion = Message[offset + 2];
            MinorVersion = Message[offset + 3];
            MsgId = BitConverter.ToUInt32(Message, offset + 4);
            RespId = BitConverter.ToUInt32(Message, offset + 8);
            TimeStamp = BitConverter.ToInt64(Message, offset + 12);
        }

        public override byte[] ToByteArray()
        {
            List<byte> bytes = new List<byte>();
            bytes.Add(AppMsgType);
            bytes.Add(MajorVersion);
            bytes.Add(MinorVersion);
            bytes.Add(MsgId);
            bytes.Add(RespId);
            bytes.Add(TimeStamp);
            return bytes.ToArray();
        }

        /// <summary>
        /// Used by VeldadexMessage.ToByteArray when no SubHeader is set. The fields go in the same
        /// order that ToByteArray writes them.
        /// </summary>
        public static byte[] CreateSubHeader1(AppMsgType appMsgType, uint msgId, uint respId = 0u)
        {
            List<byte> header = new List<byte>();
            header.Add(appMsgType);
            header.Add(DefaultMajorVersion);
            header.Add(DefaultMinorVersion);
            header.Add(msgId);
            header.Add(respId);
            header.Add(DateTime.Now);
            return header.ToArray();
        }
    }
}
