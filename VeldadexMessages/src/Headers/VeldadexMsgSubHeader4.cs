/*
 * Holds a 14-byte sub header of application message type, message id and UTC FILETIME timestamp,
 * without the versions or response id of sub header 1. VeldadexMessage.MessageId reads its MsgId.
 */
using System;
using System.Collections.Generic;

using Veldadex.Messages.Enums;
using Veldadex.Messages.Extensions;

namespace Veldadex.Messages.Headers {
    public class VeldadexMsgSubHeader4 : VeldadexHeaderBase {
        /// <summary>
        /// 2 + 4 + 8 = 14.
        /// </summary>
        public const int Size = 14;
        
        public AppMsgType AppMsgType;
        public uint MsgId;
        public long TimeStamp;

        /// <summary>
        /// Headers built from an id are typed CopOpen and stamped with the construction time.
        /// </summary>
        public VeldadexMsgSubHeader4(uint msgId) {
            AppMsgType = AppMsgType.CopOpen;
            MsgId = msgId;
            TimeStamp = DateTime.Now.ToFileTimeUtc();
        }

        public VeldadexMsgSubHeader4(byte[] Message, int offset = 0) {
            AppMsgType = (AppMsgType)BitConverter.ToUInt16(Message, offset);
            MsgId = BitConverter.ToUInt32(Message, offset + 2);
            TimeStamp = BitConverter.ToInt64(Message, offset + 6);
        }

        public override byte[] ToByteArray() {
            var result = new List<byte>();
            result.Add(AppMsgType);
            result.Add(MsgId);
            result.Add(TimeStamp);

            return result.ToArray();
        }
    }
}
