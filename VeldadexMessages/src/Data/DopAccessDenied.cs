/*
 * Reports that a DOP controller denied a destination call authorization, as a five-byte payload:
 * the DOP id, then a floor id and a message id. The value constructor defaults the message id to
 * 1, and the buffer constructor reads the same three fields back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Veldadex.Messages.Enums;
using Veldadex.Messages.Extensions;

namespace Veldadex.Messages.Data
{
  public class DopAccessDenied : VeldadexDataMessage
  {
    public byte DopId { get; }

    public ushort DopFloorId { get; }

    public ushort DopMessageId { get; }

    /// <summary>
    /// Sent by a DOP Controller to indicate a Destination Call Authorization denial.
    /// </summary>
    public DopAccessDenied(byte dopId, ushort floorId, ushort msgId = 1)
      : base(AppMsgType.DopMessage, VeldadexAppId.AccessControl, VeldadexMessageType.AccessControl)
    {
      DopId = dopId;
      DopFloorId = floorId;
      DopMessageId = msgId;
    }

    public DopAccessDenied(byte[] buffer, int offset = 20)
      : base(AppMsgType.DopMessage, VeldadexAppId.AccessControl, VeldadexMessageType.AccessControl)
    {
      // Reads DopId at offset (20 by default), DopFloorId from the next two bytes and DopMessageId
      // from the two after, in the machine's byte order.
      DopId = buffer[offset];
      DopFloorId = System.BitConverter.ToUInt16(buffer, offset + 1);
      DopMessageId = System.BitConverter.ToUInt16(buffer, offset + 3);
    }

    public override uint Size()
    {
      // 1 + 2·2 = 5 bytes.
      return sizeof(byte) + sizeof(ushort) * 2;  // Length in Bytes
    }

    public override byte[] ToByteArray()
    {
      var result = new List<byte>() { DopId };
      result.Add(DopFloorId);
      result.Add(DopMessageId);
      return result.ToArray();
    }

    public override string ToString()
    {
      StringBuilder builder = new StringBuilder();
      builder.Append(string.Format("Floor: {0}, Dop: {1}, Message Id: {2}\r\n", DopFloorId, DopId, DopMessageId));
      return builder.ToString();
    }
  }
}
