/*
 * Base for every payload message. It holds the three routing values, which the constructor sets
 * once, leaves serialization and length to each subclass, and joins side codes for ToString.
 */
using System.Collections.Generic;
using System.Text;
using Veldadex.Messages.Enums;

namespace Veldadex.Messages.Data
{
  public abstract class VeldadexDataMessage
  {
    public AppMsgType AppMsgType;
    public VeldadexAppId AppId;
    public VeldadexMessageType MessageType;

    public abstract byte[] ToByteArray();
    public abstract uint Size();

    protected VeldadexDataMessage(AppMsgType msgType, VeldadexAppId appId = VeldadexAppId.AccessControl, VeldadexMessageType veldadexMsgType = VeldadexMessageType.AccessControl)
    {
      AppMsgType = msgType;
      AppId = appId;
      MessageType = veldadexMsgType;
    }

    /// <summary>
    /// Joins the non-blank items with ", ": ["DF", "", "SR"] gives "DF, SR", and an all-blank list
    /// gives an empty string.
    /// </summary>
    protected string ListToString(ICollection<string> list)
    {
      StringBuilder builder = new StringBuilder();
      var i = 0;
      foreach (var item in list)
      {
        if (!string.IsNullOrWhiteSpace(item))
        {
          if (i++ > 0)
            builder.Append(", ");
          builder.Append(item);
        }
      }

      return builder.ToString();
    }
  }
}
