/*
 * Builds the 9-byte envelope header that the header classes share: a byte-order byte, a 4-byte
 * total size, a 2-byte application id and a 2-byte message type, written in that order through the
 * List<byte> Add extensions. CreateHeader builds that envelope from the id and type fields and a
 * data length, adding the sub header length that the id and type pair selects.
 */
using System.Collections.Generic;

using Veldadex.Messages.Enums;
using Veldadex.Messages.Extensions;

namespace Veldadex.Messages {
    internal class Constants {
    }
}

namespace Veldadex.Messages.Headers {
    public abstract class VeldadexHeaderBase {
        public byte MsgByteOrder;
        public uint MsgSize;
        public VeldadexAppId MsgAppId;
        public VeldadexMessageType MsgType;
        /// <summary>
        /// 9 = 1 byte order + 4 size + 2 app id + 2 message type, the exact length ToByteArray
        /// writes.
        /// </summary>
        public const uint MessageHeaderSize = 9;

        public virtual byte[] ToByteArray() {
            var result = new List<byte> {
                MsgByteOrder,
            };
            // The uint and ushort Add overloads use BitConverter, so size, app id and type come
            // out in host byte order as 4, 2 and 2 bytes.
            result.Add(MsgSize);
            result.Add((ushort)MsgAppId);
            result.Add((ushort)MsgType);
            return result.ToArray();
        }

        public byte[] CreateHeader(uint dataMessageSize) {
            // The byte-order byte is LittleEndian here whatever MsgByteOrder holds.
            var message = new List<byte>() { (byte)ByteOrder.LittleEndian };

            var msgSize = MessageHeaderSize;
            var subHeaderSize = (uint)0;

            switch (MsgAppId) {
                case VeldadexAppId.DestinationCall:
                    switch (MsgType) {
                        case VeldadexMessageType.DestinationCall:
                            subHeaderSize = VeldadexMsgSubHeader1.Size;
                            break;

                        case VeldadexMessageType.HeartBeat:
                            subHeaderSize = VeldadexMsgSubHeader3.Size;
                            break;
                    }
                    break;

                case VeldadexAppId.AccessControl:
                    switch (MsgType) {
                        case VeldadexMessageType.AccessControl:
                            subHeaderSize = VeldadexMsgSubHeader1.Size;
                            break;

                        case VeldadexMessageType.HeartBeat:
                            subHeaderSize = VeldadexMsgSubHeader3.Size;
                            break;
                    }
                    break;
            }
            
            // The total counts envelope, sub header and data: AccessControl data of 23 bytes gives
            // 9 + 20 + 23 = 52, and a pair not matched above adds no sub header length.
            msgSize += dataMessageSize + subHeaderSize;

            message.Add(msgSize);
            message.Add((ushort)MsgAppId);
            message.Add((ushort)MsgType);
            
            return message.ToArray();
        }
    }
}
