/*
 * A heartbeat with no payload, marked only by its message type, since AppMsgType is Undefined.
 * Size is 0 and ToByteArray returns null, so callers must not assume a byte array.
 */
using System.Numerics;
using Veldadex.Messages.Enums;
using Veldadex.Messages.Extensions;

namespace Veldadex.Messages.Data
{
  public class HeartBeat : VeldadexDataMessage
  {
    public HeartBeat(VeldadexAppId appId = VeldadexAppId.AccessControl)
      : base(AppMsgType.Undefined, appId, VeldadexMessageType.HeartBeat) { }

    public override uint Size()
    {
      return 0;
    }

    public override byte[] ToByteArray()
    {
      return null;
    }

    public override string ToString()
    {
      return "\r\n";
    }
  }
}
