/*
 * Carries the reason for a disconnect as one two-byte value. ToByteArray uses BitConverter just as
 * the buffer constructor does, so the bytes round-trip on machines with the same byte order.
 */
using System.Linq;
using System.Text;
using Veldadex.Messages.Enums;
using Veldadex.Messages.Extensions;

namespace Veldadex.Messages.Data
{
  public class Disconnect : VeldadexDataMessage
  {
    public DisconnectReason Reason { get; set; }

    public Disconnect(DisconnectReason reason, VeldadexAppId appId = VeldadexAppId.AccessControl, VeldadexMessageType msgType = VeldadexMessageType.AccessControl)
      : base(AppMsgType.Disconnect, appId, msgType)
    {
      Reason = reason;
    }

    /// <summary>
    /// The parsed message always takes the AccessControl app id and message type, whatever values
    /// the sender used.
    /// </summary>
    public Disconnect(byte[] buffer, int offset = 20)
      : base(AppMsgType.Disconnect, VeldadexAppId.AccessControl, VeldadexMessageType.AccessControl)
    {
      Reason = (DisconnectReason)System.BitConverter.ToUInt16(buffer, offset);
    }

    public override uint Size()
    {
      return sizeof(ushort);
    }

    public override byte[] ToByteArray()
    {
      return System.BitConverter.GetBytes((ushort)Reason);
    }

    public override string ToString()
    {
      StringBuilder builder = new StringBuilder();
      builder.Append("Reason: " + Reason.ToString() + "\r\n");
      return builder.ToString();
    }
  }
}
