/*
 * Carries a command to open a COP for a user, naming the elevator and group, a timeout and a list
 * of 32-bit open values. It can be built empty, from values, or from a received buffer.
 * ToByteArray writes NoOfOpens rather than Opens.Count, so the two must be kept equal whenever
 * Opens is edited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Veldadex.Messages.Enums;
using Veldadex.Messages.Extensions;

namespace Veldadex.Messages.Data
{
  public class OpenCop : VeldadexDataMessage
  {
    public byte ElevatorId { get; set; }

    public byte GroupId { get; set; }

    public ushort Timeout { get; set; }

    public BigInteger UserId { get; set; }

    public ushort NoOfOpens { get; set; }

    public List<uint> Opens { get; set; }

    public OpenCop()
      : base(AppMsgType.OpenCop, VeldadexAppId.AccessControl, VeldadexMessageType.AccessControl)
    {
      Opens = new List<uint>();
    }

    /// <summary>
    /// Constructor for open command.
    /// </summary>
    public OpenCop(byte elId, byte groupId, uint userId, IEnumerable<uint> opens)
      : base(AppMsgType.OpenCop, VeldadexAppId.AccessControl, VeldadexMessageType.AccessControl)
    {
      ElevatorId = elId;
      GroupId = groupId;
      // Every value-built command gets a timeout of 10000. UserId holds only userId, so the upper
      // 64 bits stay zero.
      Timeout = 10000;
      UserId = new BigInteger(userId);
      var opensValues = opens as IList<uint> ?? opens.ToList();
      NoOfOpens = (ushort) opensValues.Count();
      // ToList makes a new list even when opens is already an IList, so the caller's collection is
      // not shared.
      Opens = opensValues.ToList();
    }

    /// <summary>
    /// Layout from offset (20 by default): ElevatorId 0, GroupId 1, Timeout 2–3, UserId 4–19,
    /// NoOfOpens 20–21, then four-byte opens from offset + 22.
    /// </summary>
    public OpenCop(byte[] buffer, int offset = 20)
      : base(AppMsgType.OpenCop, VeldadexAppId.AccessControl, VeldadexMessageType.AccessControl)
    {
      ElevatorId = buffer[offset];
      GroupId = buffer[offset + 1];
      Timeout = System.BitConverter.ToUInt16(buffer, offset + 2);
      UserId = new BigInteger(buffer.Skip(offset + 4).Take(16).ToArray());
      NoOfOpens = System.BitConverter.ToUInt16(buffer, offset + 20);
      Opens = new List<uint>();
      for (int i = 0; i < NoOfOpens; i++)
        Opens.Add(System.BitConverter.ToUInt32(buffer, offset + 22 + (i*sizeof(uint))));
    }

    public override uint Size()
    {
      // 2 + 4 + 16 + 4 per open, so three opens give 34 bytes.
      return (uint) (sizeof(byte) * 2 +  // ElevId, GroupId 
              sizeof(ushort) * 2 +        // Timeout, NoOfOpens 
              sizeof(ulong) * 2 +         // UserId
              sizeof(uint) * (Opens?.Count ?? 0)); // Number of ints depends on content
    }

    public override byte[] ToByteArray()
    {
      var result = new List<byte>();
      result.Add(ElevatorId);
      result.Add(GroupId);
      result.Add(Timeout);
      result.Add(UserId);
      result.Add(NoOfOpens);
      foreach (var open in Opens)
      {
        result.Add(open);
      }
      return result.ToArray();
    }
  }
}
