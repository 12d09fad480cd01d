/*
 * Carries a destination call as a fixed 27-byte payload. One constructor builds it from field
 * values and another reads it from a received buffer; ToByteArray writes the fields in the same
 * order that the buffer constructor reads them. UserId packs two numbers into one 128-bit value.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Veldadex.Messages.Enums;
using Veldadex.Messages.Extensions;

namespace Veldadex.Messages.Data
{
  public class DestinationCall : VeldadexDataMessage
  {
    public ushort TerminalId { get; set; }

    public ushort DestCallType { get; set; }

    public byte CallState { get; set; }

    public BigInteger UserId { get; set; }

    public byte SourceFloor { get; set; }

    public byte SourceSide { get; set; }

    public byte DestFloor { get; set; }

    public byte DestSide { get; set; }

    public byte NoOfPassengers { get; set; }

    public byte Lifts { get; set; }

    public DestinationCall()
      : base(AppMsgType.DestinationCall, VeldadexAppId.DestinationCall, VeldadexMessageType.DestinationCall) { }

    public DestinationCall(byte terminalId, ushort destCallType, byte callState, uint userId, long cardNum, byte sourceFloor, byte sourceSide, byte destFloor, byte destSide, byte noOfPassengers, byte lifts)
      : base(AppMsgType.DestinationCall, VeldadexAppId.DestinationCall, VeldadexMessageType.DestinationCall)
    {
      TerminalId = terminalId;
      DestCallType = destCallType;
      CallState = callState;
      SourceFloor = sourceFloor;
      SourceSide = sourceSide;
      DestFloor = destFloor;
      DestSide = destSide;
      NoOfPassengers = noOfPassengers;
      Lifts = lifts;
      // UserId keeps userId in the bits above 64 and cardNum in the low 64 bits; userId 2 with
      // cardNum 5 gives 2·2^64 + 5.
      var lsb = new BigInteger(cardNum);
      var msb = new BigInteger(userId);
      UserId = (msb << 0x40) | lsb;
    }
    
    /// <summary>
    /// Fields start at offset, 20 by default. TerminalId and DestCallType take two bytes each in
    /// the machine's byte order, CallState one byte, UserId bytes 5 to 20, and the six single-byte
    /// fields bytes 21 to 26.
    /// </summary>
    public DestinationCall(byte[] buffer, int offset = 20)
      : base(AppMsgType.DestinationCall, VeldadexAppId.DestinationCall, VeldadexMessageType.DestinationCall)
    {
      TerminalId = System.BitConverter.ToUInt16(buffer, offset);
      DestCallType = System.BitConverter.ToUInt16(buffer, offset + 2);
      CallState = buffer[offset + 4];
      // BigInteger reads these 16 bytes as little-endian two's complement, so a set top bit in the
      // last byte gives a negative value.
      UserId = new BigInteger(buffer.Skip(5 + offset).Take(16).ToArray());
      SourceFloor = buffer[offset + 21];
      SourceSide = buffer[offset + 22];
      DestFloor = buffer[offset + 23];
      DestSide = buffer[offset + 24];
      NoOfPassengers = buffer[offset + 25];
      Lifts = buffer[offset + 26];
    }
    
    public override uint Size()
    {
      // 6·4 + 3 = 27 bytes, matching the buffer layout that ends at offset + 26.
      return sizeof(uint) * 6 + 3; // Length in Bytes
    }
    
    public override byte[] ToByteArray()
    {
      var result = new List<byte>();
      result.Add(TerminalId);
      result.Add(DestCallType);
      result.Add(CallState);
      result.Add(UserId);
      result.Add(SourceFloor);
      result.Add(SourceSide);
      result.Add(DestFloor);
      result.Add(DestSide);
      result.Add(NoOfPassengers);
      result.Add(Lifts);
      return result.ToArray();
    }
  }
}
