using System;
using System.Collections.Generic;
using System.Linq;
using Veldadex.Messages.Enums;
using Veldadex.Messages.Extensions;

namespace Veldadex.Messages.Data
{
  /// <summary>
  /// Default access masks on a spesific elevator.
  /// </summary>
  public class CopSpecificDefaultAccessMask : VeldadexDataMessage
  {
    /// <summary>
    /// If the building system is up or down.
    /// </summary>
    public VeldadexSystemState SystemState;
    
    /// <summary>
    /// Id of the elevator
    /// </summary>
    public byte ElevatorId;
    
    /// <summary>
    /// Id of the group
    /// </summary>
    public byte GroupId;

    /// <summary>
    /// Number of destination floors which the access mask applies to, from the bottom upwards (ascending floor numbers).
    /// </summary>
    public ushort NumberOfFloors;

    /// <summary>
    /// Allowed landing calls per floor.
    /// (Maximum 256 floors)
    /// 
    /// bit 4 - srAllowed
    /// bit 3 - sfAllowed
    /// bit 2 - UNUSED
    /// bit 1 - drAllowed
    /// bit 0 - dfAllowed
    /// </summary>
    public List<uint> AccessMasks;

    /// <summary>
    /// Shares the caller's List&lt;uint&gt; when one is passed; other sequences are copied once.
    /// </summary>
    public CopSpecificDefaultAccessMask(VeldadexSystemState state, byte elevId, byte groupId, IEnumerable<uint> floorMasks) :
      base(AppMsgType.CopDefaultMask, VeldadexAppId.AccessControl, VeldadexMessageType.AccessControl)
    {
      SystemState = state;
      ElevatorId = elevId;
      GroupId = groupId;
      NumberOfFloors = 0;
      AccessMasks = null;

      if (floorMasks != null)
      {
        var masks = floorMasks as List<uint> ?? floorMasks.ToList();
        NumberOfFloors = (ushort)masks.Count();
        AccessMasks = masks;
      }
    }

    /// <summary>
    /// Unlike the global variant, this never grows the list: floors outside 1..NumberOfFloors are
    /// ignored.
    /// </summary>
    public void SetFloorAccess(int floorNo, bool sfAllowed, bool srAllowed, bool dfAllowed, bool drAllowed)
    {
      if (floorNo > 0 && floorNo <= NumberOfFloors)
      {
        AccessMasks[floorNo - 1] = (uint)((srAllowed ? 1 << 4 : 0) |
                                          (sfAllowed ? 1 << 3 : 0) |
                                          (drAllowed ? 1 << 1 : 0) |
                                          (dfAllowed ? 1 << 0 : 0));
      }
    }

    public override uint Size()
    {
      // Six header bytes: state, pad, elevator id, group id and the 2-byte floor count; then 4
      // bytes per mask, e.g. 3 floors give 18.
      return (uint)(6 + (AccessMasks?.Count ?? 0) * 4);
    }

    public override byte[] ToByteArray()
    {
      var result = new List<byte>();
      result.Add((byte)SystemState);
      // Pad byte between the state and the elevator id.
      result.Add((byte)0);
      result.Add(ElevatorId);
      result.Add(GroupId);
      result.Add(NumberOfFloors);

      if (AccessMasks != null)
      {
        foreach (var floorMask in AccessMasks)
        {
          result.Add(floorMask);
        }
      }

      return result.ToArray();
    }
  }
}
