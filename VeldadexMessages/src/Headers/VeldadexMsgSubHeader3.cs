/*
 * Heartbeat sub header: only an 8-byte UTC FILETIME timestamp, set at construction, read from a
 * buffer, or produced fresh as bytes by CreateSubHeader3.
 */
using System;

namespace Veldadex.Messages.Headers {
    public class VeldadexMsgSubHeader3 : VeldadexHeaderBase {
        public const int Size = 8;
        
        public long TimeStamp;

        public VeldadexMsgSubHeader3() => TimeStamp = DateTime.Now.ToFileTimeUtc();

        public VeldadexMsgSubHeader3(byte[] message, int offset = 0) => TimeStamp = BitConverter.ToInt64(message, offset);

        public override byte[] ToByteArray() => BitConverter.GetBytes(TimeStamp);

        public static byte[] CreateSubHeader3() => BitConverter.GetBytes(DateTime.Now.ToFileTimeUtc());
    }
}
