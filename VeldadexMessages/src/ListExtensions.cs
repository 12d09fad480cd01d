using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Veldadex.Messages
{
    /// <summary>
    /// List-to-byte-stream extensions
    /// </summary>
    public static class ListExtensions
    {
        public static void Add(this List<Byte> @this, UInt16 us)
        {
            // All the numeric writers use BitConverter, so the byte order is the machine's,
            // little-endian on usual hosts.
            @this.AddRange(BitConverter.GetBytes(us));
        }

        public static void Add(this List<Byte> @this, UInt32 ui)
        {
            @this.AddRange(BitConverter.GetBytes(ui));
        }

        public static void Add(this List<Byte> @this, Int32 i)
        {
            @this.AddRange(BitConverter.GetBytes(i));
        }

        public static void Add(this List<Byte> @this, Int64 l)
        {
            @this.AddRange(BitConverter.GetBytes(l));
        }

        public static void Add(this List<Byte> @this, DateTime dt)
        {
            // Written as 8 bytes of UTC file time.
            @this.AddRange(BitConverter.GetBytes(dt.ToFileTimeUtc()));
        }

        public static void Add(this List<Byte> @this, AppMsgType mt)
        {
            @this.AddRange(BitConverter.GetBytes((UInt16)mt));
        }

        public static void Add(this List<Byte> @this, BigInteger bi)
        {
            // ToByteArray gives a minimal little-endian two's-complement form, and padding with
            // the sign (zeros, or 0xFF for a negative value) keeps the value. Longer results are not cut off, which would shift every later
            // field.
            var idBytes = bi.ToByteArray().ToList();
            // Pads to 16 bytes, so a small id such as 5 is written as one byte of 5 followed by 15
            // zero bytes.
            if (idBytes.Count < 16)
                idBytes.AddRange(Enumerable.Repeat(bi.Sign < 0 ? (Byte)0xFF : (Byte)0, 16 - idBytes.Count));
            @this.AddRange(idBytes);
        }

        public static Int64 CardNumber(this BigInteger @this)
        {
            var mask = new BigInteger(UInt64.MaxValue);
            // Takes the low 64 bits; values of 2^63 or more come out negative once cast.
            return (Int64)(UInt64)(@this & mask);
        }

        public static Int32 DNAUserId(this BigInteger @this)
        {
            var mask = new BigInteger(UInt32.MaxValue);
            // Takes bits 64 to 95, the part OpenDop fills from its user id; 2^31 or more comes
            // out negative once cast.
            return (Int32)(UInt32)((@this >> 64) & mask);
        }
    }
}
