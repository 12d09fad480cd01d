/*
 * Reads and writes the 9-byte envelope that starts a message; the table above gives the full
 * layout of 9 envelope bytes, 20 bytes of sub header 1 and then the data. The byte-array
 * constructor decodes the envelope and ToByteArray writes the same fields back in the same order.
 * CreateMsgHeader builds an envelope for an outgoing data object, which
 * VeldadexMessage.ToByteArray uses when it has no decoded header.
 */
using System;
using System.Collections.Generic;

using Veldadex.Messages.Enums;
using Veldadex.Messages.Extensions;

namespace Veldadex.Messages.Headers {

    /*
     * VeldadexMsgHeader
     * Stage     Size     Description
     * 1         9     Msg Envelope Header
     * 2         20    Msg Sub Header 1
     * 3         0-n   Application specific data
     */

    public class VeldadexMsgHeader : VeldadexHeaderBase {
        /// <summary>
        /// Offsets 0, 1, 5 and 7 hold byte order, the 4-byte size, the 2-byte app id and the 2-byte
        /// type; BitConverter reads in host byte order whatever the first byte says.
        /// </summary>
        public VeldadexMsgHeader(byte[] message, int offset = 0) {
            MsgByteOrder    = message[offset];
            MsgSize         = BitConverter.ToUInt32(message, offset + 1);         
            MsgAppId        = (VeldadexAppId)BitConverter.ToUInt16(message, offset + 5); 
            MsgType         = (VeldadexMessageType)BitConverter.ToUInt16(message, offset + 7); 
        }

        public override byte[] ToByteArray() {
            var result = new List<byte> {
                MsgByteOrder,
            };
            result.Add(MsgSize);
            result.Add((ushort)MsgAppId);
            result.Add((ushort)MsgType);
            return result.ToArray();
        }

        /// <summary>
        /// Same size rule as VeldadexHeaderBase.CreateHeader, but taking app id, type and data
        /// length from the data object.
        /// </summary>
        public static byte[] CreateMsgHeader(Data.VeldadexDataMessage dataMsg) {
            var message = new List<byte>() { (byte)ByteOrder.LittleEndian };

            var msgSize = MessageHeaderSize;
            var subHeaderSize = (uint)0;

            switch (dataMsg.AppId) {
                case VeldadexAppId.DestinationCall:
                    switch (dataMsg.MessageType) {
                        case VeldadexMessageType.DestinationCall:
                            subHeaderSize = VeldadexMsgSubHeader1.Size;
                            break;

                        case VeldadexMessageType.HeartBeat:
                            subHeaderSize = VeldadexMsgSubHeader3.Size;
                            break;
                    }
                    break;

                case VeldadexAppId.AccessControl:
                    switch (dataMsg.MessageType) {
                        case VeldadexMessageType.AccessControl:
                            subHeaderSize = VeldadexMsgSubHeader1.Size;
                            break;

                        case VeldadexMessageType.HeartBeat:
                            subHeaderSize = VeldadexMsgSubHeader3.Size;
                            break;
                    }
                    break;
            }
            // The data and sub header sizes are summed as a ushort before the 9 is added: a
            // 23-byte CopClosed under sub header 1 gives 9 + 43 = 52, and a heartbeat adds 8 plus
            // its data Size().
            msgSize += (ushort)(dataMsg.Size() + subHeaderSize);
            
            
            message.Add(msgSize);
            message.Add((ushort)dataMsg.AppId);
            message.Add((ushort)dataMsg.MessageType);
            
            return message.ToArray();
        }
    }
}
