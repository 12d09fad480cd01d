using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

using Veldadex.Messages.Enums;

namespace Veldadex.Messages.Extensions {
    public static class ListExtensions {
        public static void Add(this List<byte> @this, ushort us) => @this.AddRange(BitConverter.GetBytes(us));
        public static void Add(this List<byte> @this, uint ui) =>   @this.AddRange(BitConverter.GetBytes(ui));
        public static void Add(this List<byte> @this, int i) =>     @this.AddRange(BitConverter.GetBytes(i));
        public static void Add(this List<byte> @this, long l) =>    @this.AddRange(BitConverter.GetBytes(l));
        public static void Add(this List<byte> @this, DateTime dt) => @this.AddRange(BitConverter.GetBytes(dt.ToFileTimeUtc()));
        public static void Add(this List<byte> @this, AppMsgType mt) => @this.AddRange(BitConverter.GetBytes((ushort)mt));

        /// <summary>
        /// BigInteger bytes come out little-endian two's complement and are right-padded with the
        /// sign (zeros, or 0xFF for a negative value) to at least 16. A value needing more bytes,
        /// or an extra sign byte, makes the field longer than 16.
        /// </summary>
        public static void Add(this List<byte> @this, BigInteger bi) {
			var idBytes = bi.ToByteArray().ToList();
			if (idBytes.Count < 16) idBytes.AddRange(Enumerable.Repeat(bi.Sign < 0 ? (byte)0xFF : (byte)0, 16 - idBytes.Count));
			@this.AddRange(idBytes);
		}

        /// <summary>
        /// Takes the low 64 bits. The cast to long makes a set top bit come out negative.
        /// </summary>
        public static long CardNumber(this BigInteger @this) {
            var mask = new BigInteger(UInt64.MaxValue);
            return (long)(ulong)(@this & mask);
        }

        /// <summary>
        /// Bits 64 to 95 of the identifier, cast to int: an id of 2^31 or more comes out negative.
        /// </summary>
        public static int DNAUserId(this BigInteger @this) {
            var mask = new BigInteger(UInt32.MaxValue);
            return (int)(uint)((@this >> 64) & mask);
        }
    }
}
