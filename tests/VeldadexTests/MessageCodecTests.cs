/*
 * Tests that encode Veldadex messages to bytes and decode them again, checking the framing and the
 * field values. RoundTrip serializes a data message under a message id, reads the leading header
 * back from the bytes, and rebuilds the message from that header and the remaining payload. Each
 * test builds messages (some from raw payload bytes, as if received), passes them through
 * RoundTrip or frames them by hand, and compares the total length, app id, message type and
 * decoded fields with what went in. The byte counts in the length checks are split as header,
 * sub-header and payload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Veldadex.Messages.Data;
using Veldadex.Messages.Enums;
using Veldadex.Messages.Headers;
using Veldadex.Messages.Extensions;
using Xunit;

namespace VeldadexTests
{
    public class MessageCodecTests
    {
        /// <summary>
        /// Gives back the decoded message and, through bytes, the full encoding, so callers can
        /// check exact lengths. The size assertion fails the test as soon as the header's MsgSize
        /// disagrees with the real array length.
        /// </summary>
        internal static VeldadexMessage RoundTrip(VeldadexDataMessage data, uint id, out byte[] bytes)
        {
            bytes = new VeldadexMessage(data, id).ToByteArray();
            var header = new VeldadexMsgHeader(bytes);
            Assert.Equal((uint)bytes.Length, header.MsgSize);
            // The header occupies the first 9 bytes, so only the bytes after it are handed to the
            // decoding constructor together with the parsed header.
            return new VeldadexMessage(header, bytes.Skip(9).ToArray());
        }

        [Fact]
        public void HeartBeatsCarryOnlyTheTimestampSubHeader()
        {
            foreach (var appId in new[] { VeldadexAppId.KGCFloorTerminalCom, VeldadexAppId.ControllerGroupInterfaceCom })
            {
                var msg = RoundTrip(new HeartBeat(appId), 0, out var bytes);
                // A heartbeat has no payload: its whole length is the 9-byte header plus
                // sub-header 3.
                Assert.Equal(9 + VeldadexMsgSubHeader3.Size, bytes.Length);
                Assert.Equal(appId, msg.AppId());
                Assert.Equal(VeldadexMessageType.Unreliable, msg.MessageType());
                Assert.IsType<HeartBeat>(msg.DataMsg);
            }
        }

        [Fact]
        public void AccessControlMessagesEncodeAndDecode()
        {
            var open = (OpenDop)RoundTrip(new OpenDop(2, 3, 55, 123456, new List<uint> { 0x01000005, 0x02000007 }), 7, out var bytes).DataMsg;
            // The 8 payload bytes at the end are the two uint openings, 4 bytes each.
            Assert.Equal(9 + 20 + 23 + 8, bytes.Length);
            Assert.Equal(new uint[] { 0x01000005, 0x02000007 }, open.Opens);
            // The user id packs the DNA user id above bit 64 and the card number in the low 64
            // bits, as the construction in ControllerReportsDecode shows with 77 and 987654.
            Assert.Equal(55, open.UserId.DNAUserId());
            Assert.Equal(123456, open.UserId.CardNumber());
            // ids past the signed range read as their two's-complement values
            var topBits = (new BigInteger(uint.MaxValue) << 64) | new BigInteger(ulong.MaxValue - 4);
            // The bits above 64 are uint.MaxValue, which read as an int gives -1; the low 64 bits
            // are ulong.MaxValue - 4, which read as a long gives -5.
            Assert.Equal(-1, topBits.DNAUserId());
            Assert.Equal(-5L, topBits.CardNumber());

            var msg = RoundTrip(new OpenDopWithCallType(2, 3, 55, 123456, 4, new List<uint> { 0x03000009 }), 8, out _);
            var withCallType = (OpenDopWithCallType)msg.DataMsg;
            // The message id passed to RoundTrip, here 8, comes back out of the decoded header.
            Assert.Equal(8u, msg.MessageId());
            Assert.Equal((byte)4, withCallType.CallType);
            // One call type was given, so the decoded count of call types is 1.
            Assert.Equal((byte)1, withCallType.NoOfCallTypes);
            Assert.Equal(new uint[] { 0x03000009 }, withCallType.Opens);

            var global = (DopGlobalDefaultAccessMask)RoundTrip(new DopGlobalDefaultAccessMask(VeldadexSystemState.CarCallsRegistered, new List<uint> { 1, 0, 27 }), 9, out _).DataMsg;
            Assert.Equal(VeldadexSystemState.CarCallsRegistered, global.SystemState);
            Assert.Equal(new uint[] { 1, 0, 27 }, global.AccessMasks);
            // A global mask built without a list decodes to an empty AccessMasks, not null.
            Assert.Empty(((DopGlobalDefaultAccessMask)RoundTrip(new DopGlobalDefaultAccessMask(VeldadexSystemState.NoCarCalls), 10, out _).DataMsg).AccessMasks);

            var specific = (DopSpecificDefaultAccessMask)RoundTrip(new DopSpecificDefaultAccessMask(VeldadexSystemState.NoCarCalls, 4, 12, new List<uint> { 3 }), 11, out _).DataMsg;
            Assert.Equal((byte)4, specific.DopId);
            Assert.Equal((ushort)12, specific.DopFloorId);
            Assert.Equal(new uint[] { 3 }, specific.AccessMasks);

            // masks built for clearing (null) take a floor's access
            var unset = new DopGlobalDefaultAccessMask(VeldadexSystemState.NoCarCalls);
            unset.SetFloorAccess(2, false, false, true, false);
            // Floor 2 lands at index 1 (floor minus one), and the list grows to reach it; the
            // third flag alone gives the value 1.
            Assert.Equal(new uint[] { 0, 1 }, unset.AccessMasks);
            var unsetDop = new DopSpecificDefaultAccessMask(VeldadexSystemState.NoCarCalls, 4, 12);
            unsetDop.SetFloorAccess(1, true, false, false, false);
            // Floor 1 lands at index 0; the first flag alone gives the value 8.
            Assert.Equal(new uint[] { 8 }, unsetDop.AccessMasks);

            var cop = RoundTrip(new OpenCop(1, 2, 55, new List<uint> { 0x01000005 }), 15, out _).DataMsg;
            Assert.Equal(new uint[] { 0x01000005 }, Assert.IsType<OpenCop>(cop).Opens);

            var denied = (DopAccessDenied)RoundTrip(new DopAccessDenied(6, 2), 12, out _).DataMsg;
            Assert.Equal((byte)6, denied.DopId);
            Assert.Equal((ushort)2, denied.DopFloorId);

            var disconnect = RoundTrip(new Disconnect(DisconnectReason.NormalShutDown), 13, out _);
            Assert.Equal(DisconnectReason.HostShuttingDown, disconnect.DisconnectCode());

            var ack = RoundTrip(new StatusResponse(ResponseCode.OKSecondary), 14, out _);
            Assert.Equal(AppMsgType.RequestAck, ack.AppMessageType());
            Assert.Equal(ResponseCode.BackupGroup, ack.StatusCode());
        }

        [Fact]
        public void ControllerReportsDecode()
        {
            // DNA user id 77 shifted above bit 64, OR'd with card number 987654 in the low bits.
            var user = (new BigInteger(77) << 64) | new BigInteger(987654);
            // Raw DopClosed payload with a sides byte combining DstRear and SrcFront; the user id
            // and an 8-byte zero are appended through the List<byte> Add overloads.
            var closedBytes = new List<byte> { 4, 3, 0, 1, 9, 0, 0, (byte)(DopSides.DstRear | DopSides.SrcFront) };
            closedBytes.Add(user);
            closedBytes.Add(0L);
            // The report is decoded from raw bytes at offset 0, then encoded and decoded again by
            // RoundTrip.
            var closed = RoundTrip(new DopClosed(closedBytes.ToArray(), 0), 15, out _);
            Assert.Equal(AppMsgType.KGCIFSystemState, closed.AppMessageType());
            var dc = (DopClosed)closed.DataMsg;
            Assert.True(dc.DstRear && dc.SrcFront && !dc.DstFront);
            Assert.Equal((ushort)9, dc.DestinationFloor);
            Assert.Equal(77, dc.UserId.DNAUserId());

            // Each Add overload writes a field of its own type, so the ushort, byte and BigInteger
            // values take their own widths in the payload.
            var transportBytes = new List<byte>();
            transportBytes.Add((ushort)4);
            transportBytes.Add((ushort)21);
            transportBytes.Add((byte)0);
            transportBytes.Add(user);
            transportBytes.AddRange(new byte[] { 2, 0, 3, 0, 0, 9, 1 });
            transportBytes.Add((ushort)30);
            transportBytes.AddRange(new byte[5]);
            var transport = RoundTrip(new YourTransportation(transportBytes.ToArray(), 0), 16, out var bytes);
            // The payload built above comes to 35 bytes after the 9-byte header and 20-byte
            // sub-header.
            Assert.Equal(9 + 20 + 35, bytes.Length);
            Assert.Equal(VeldadexAppId.RCGIF, transport.AppId());
            Assert.Equal(AppMsgType.RCGIFDopCall, transport.AppMessageType());
            var yt = (YourTransportation)transport.DataMsg;
            Assert.Equal((byte)9, yt.DestFloor);
            Assert.Equal((ushort)30, yt.EstimatedTime);
            Assert.Equal(987654, yt.UserId.CardNumber());
        }

        [Fact]
        public void DestinationCallIsFramedForTheGroupInterface()
        {
            // Framed by hand instead of through RoundTrip, so the header, sub-header and payload
            // can each be read at their own offsets.
            var bytes = new VeldadexMessage(new DestinationCall(4, 21, 1, 77, 987654, 3, 255, 9, 1, 1, 255), 5).ToByteArray();
            var header = new VeldadexMsgHeader(bytes);
            Assert.Equal(VeldadexAppId.ControllerGroupInterfaceCom, header.MsgAppId);
            Assert.Equal(VeldadexMessageType.DestinationCall, header.MsgType);
            Assert.Equal((uint)(9 + 20 + 27), header.MsgSize);
            // Sub-header 1 starts right after the 9-byte header; its 20 bytes end at offset 29,
            // where the payload is read.
            var sub = new VeldadexMsgSubHeader1(bytes, 9);
            Assert.Equal(AppMsgType.DestinationCall, sub.AppMsgType);
            Assert.Equal(0, sub.MinorVersion);
            var call = new DestinationCall(bytes, 29);
            Assert.Equal((ushort)4, call.TerminalId);
            Assert.Equal((byte)9, call.DestFloor);
            Assert.Equal(77, call.UserId.DNAUserId());
        }
    }
}
