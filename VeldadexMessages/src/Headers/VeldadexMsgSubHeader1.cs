/*
 * Holds the 20-byte sub header that follows the envelope in DestinationCall and AccessControl
 * messages: a 2-byte application message type, major and minor version bytes, message id, response
 * id and an 8-byte UTC FILETIME timestamp, in that order. It can be decoded from a buffer, built
 * from values, written back with ToByteArray, or produced directly as bytes by CreateSubHeader1.
 */
using System;
using System.Collections.Generic;

using Veldadex.Messages.Enums;
using Veldadex.Messages.Extensions;

namespace Veldadex.Messages.Headers {
    public class VeldadexMsgSubHeader1 : VeldadexHeaderBase {
        /// <summary>
        /// 2 + 1 + 1 + 4 + 4 + 8 = 20.
        /// </summary>
        public const int Size = 20;

        public const byte DefaultMajorVersion = 1;
        public const byte DefaultMinorVersion = 1;

        public AppMsgType AppMsgType;
        public byte MajorVersion;
        public byte MinorVersion;
        public uint MsgId;
        public uint RespId;
        public long TimeStamp;
        
        public VeldadexMsgSubHeader1(AppMsgType appMsgType, uint msgId, uint respId=0) {
            AppMsgType = appMsgType;
            MajorVersion = DefaultMajorVersion;
            MinorVersion = DefaultMinorVersion;
            MsgId = msgId;
            RespId = respId;
            // The timestamp is fixed at construction, so ToByteArray writes the construction time.
            TimeStamp = DateTime.Now.ToFileTimeUtc();
        }

        public VeldadexMsgSubHeader1(byte[] message, int offset = 0) {
            AppMsgType = (AppMsgType)BitConverter.ToUInt16(message, offset);
            MajorVersion = message[offset + 2];
            MinorVersion = message[offset + 3];
            MsgId = BitConverter.ToUInt32(message, offset + 4);
            RespId = BitConverter.ToUInt32(message, offset + 8);
            TimeStamp = BitConverter.ToInt64(message, offset + 12);
        }
        
        public override byte[] ToByteArray() {
            var result = new List<byte>();
            result.Add(AppMsgType);

            result.Add(MajorVersion);
            result.Add(MinorVersion);
            result.Add(MsgId);
            result.Add(RespId);
            result.Add(TimeStamp);
            return result.ToArray();
        }

        public static byte[] CreateSubHeader1(AppMsgType appMsgType, uint msgId, uint respId = 0, byte majorVersion = DefaultMajorVersion, byte minorVersion = DefaultMinorVersion) {
            var msg = new List<byte>();
            msg.Add(appMsgType);

            msg.Add(majorVersion);
            msg.Add(minorVersion);
            msg.Add(msgId);
            msg.Add(respId);
            // The DateTime overload writes ToFileTimeUtc as 8 bytes, stamping the moment of the
            // call.
            msg.Add(DateTime.Now);
            
            return msg.ToArray();
        }
    }
}
