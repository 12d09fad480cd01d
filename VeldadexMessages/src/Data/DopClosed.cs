/*
 * Decodes the notice a DOP controller sends when its authorization window closes. The class has
 * only a buffer constructor, and ToByteArray writes the same fields back in the order they were
 * read. The side properties and ToString both test DopSides flags against the Sides byte, and
 * ToString turns the set flags into short codes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text;
using Veldadex.Messages.Enums;
using Veldadex.Messages.Extensions;

namespace Veldadex.Messages.Data
{
  /// <summary>
  /// Sent by a DOP Controller to indicate the authorization window is closed.
  /// </summary>
  public class DopClosed : VeldadexDataMessage
  {
    public byte DopId { get; }

    public ushort DopFloorId { get; }

    public byte TimeOutExceeded { get; }

    public ushort DestinationFloor { get; }

    public byte Reserved { get; }

    public byte Sides { get; }

    public BigInteger UserId { get; }

    public long TimeStamp { get; }

    /// <summary>
    /// Each side property is true only when every bit of that DopSides value is set in Sides.
    /// </summary>
    public bool DstFront
    {
      get { return (Sides & (byte)DopSides.DstFront) == (byte)DopSides.DstFront; }
    }

    public bool DstRear
    {
      get { return (Sides & (byte)DopSides.DstRear) == (byte)DopSides.DstRear; }
    }

    public bool DstUndefined
    {
      get { return (Sides & (byte)DopSides.DstUndefined) == (byte)DopSides.DstUndefined; }
    }

    public bool SrcFront
    {
      get { return (Sides & (byte)DopSides.SrcFront) == (byte)DopSides.SrcFront; }
    }

    public bool SrcRear
    {
      get { return (Sides & (byte)DopSides.SrcRear) == (byte)DopSides.SrcRear; }
    }

    public bool SrcUndefined
    {
      get { return (Sides & (byte)DopSides.SrcUndefined) == (byte)DopSides.SrcUndefined; }
    }

    /// <summary>
    /// Layout from offset (20 by default): DopId 0, DopFloorId 1–2, TimeOutExceeded 3,
    /// DestinationFloor 4–5, Reserved 6, Sides 7, UserId 8–23, TimeStamp 24–31, for 32 bytes in
    /// all.
    /// </summary>
    public DopClosed(byte[] buffer, int offset = 20)
      : base(AppMsgType.DopClosed, VeldadexAppId.AccessControl, VeldadexMessageType.AccessControl)
    {
      DopId = buffer[offset];
      DopFloorId = System.BitConverter.ToUInt16(buffer, offset + 1);
      TimeOutExceeded = buffer[offset + 3];
      DestinationFloor = System.BitConverter.ToUInt16(buffer, offset + 4);
      Reserved = buffer[offset + 6];
      Sides = buffer[offset + 7];
      // GetRange throws ArgumentException if fewer than 16 bytes remain after offset + 8; the 16
      // bytes are read as little-endian two's complement.
      UserId = new BigInteger(buffer.ToList().GetRange(offset + 8, 16).ToArray());
      TimeStamp = System.BitConverter.ToInt64(buffer, offset + 24);
    }

    public override uint Size()
    {
      // 4·1 + 2·2 + 16 + 8 = 32 bytes, the length the buffer constructor reads.
      return sizeof(byte) * 4 + sizeof(ushort) * 2 + 16 + 8; // Length in Bytes
    }

    public override byte[] ToByteArray()
    {
      var result = new List<byte>() { DopId };
      result.Add(DopFloorId);
      result.Add(TimeOutExceeded);
      result.Add(DestinationFloor);
      result.Add(Reserved);
      result.Add(Sides);
      result.Add(UserId);
      result.Add(TimeStamp);
      return result.ToArray();
    }

    public override string ToString()
    {
      StringBuilder builder = new StringBuilder();
      // A blank entry marks a clear flag. ListToString drops blanks, so Sides with DstFront and
      // SrcRear set prints as "DF, SR".
      List<string> sides = new List<string>();
      sides.Add(((Sides & (byte)DopSides.DstFront) == (byte)DopSides.DstFront) ? "DF" : "");
      sides.Add(((Sides & (byte)DopSides.DstRear) == (byte)DopSides.DstRear) ? "DR" : "");
      sides.Add(((Sides & (byte)DopSides.DstUndefined) == (byte)DopSides.DstUndefined) ? "DU" : "");
      sides.Add(((Sides & (byte)DopSides.SrcFront) == (byte)DopSides.SrcFront) ? "SF" : "");
      sides.Add(((Sides & (byte)DopSides.SrcRear) == (byte)DopSides.SrcRear) ? "SR" : "");
      sides.Add(((Sides & (byte)DopSides.SrcUndefined) == (byte)DopSides.SrcUndefined) ? "SU" : "");
      builder.Append(string.Format("Floor: {0}, Dop: {1}, Dest Floor: {2}, Timeout: {3}, Sides: {4}, User:{5}/{6}\r\n",
        DopFloorId,
        DopId,
        DestinationFloor,
        TimeOutExceeded,
        ListToString(sides),
        UserId.CardNumber(),
        UserId.DNAUserId()));
      return builder.ToString();
    }
  }
}
