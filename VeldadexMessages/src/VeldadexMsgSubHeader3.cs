/*
 * Holds the 8-byte sub-header of heartbeat messages, which is only a UTC Windows file time. It can
 * be parsed from a buffer, stamped with the current time, or produced as bytes in the machine's
 * byte order by CreateSubHeader3.
 */
using System;

namespace Veldadex.Messages
{
    public class VeldadexMsgSubHeader3 : VeldadexHeaderBase
    {
        public const int Size = 8;

        public long TimeStamp;

        public VeldadexMsgSubHeader3()
        {
            TimeStamp = DateTime.Now.ToFileTimeUtc();
        }

        public VeldadexMsgSubHeader3(byte[] message, int offset = 0)
        {
            TimeStamp = BitConverter.ToInt64(message, offset);
        }

        public override byte[] ToByteArray()
        {
            return BitConverter.GetBytes(TimeStamp);
        }

        public static byte[] CreateSubHeader3()
        {
            return BitConverter.GetBytes(DateTime.Now.ToFileTimeUtc());
        }
    }
}
