using System;
using System.Collections.Generic;
using System.Linq;
using Veldadex.Messages.Enums;
using Veldadex.Messages.Extensions;

namespace Veldadex.Messages.Data
{
  /// <summary>
  /// Default access masks on all elevators.
  /// </summary>
  public class CopGlobalDefaultAccessMask : VeldadexDataMessage
  {
    /// <summary>
    /// If the building system is up or down.
    /// </summary>
    public VeldadexSystemState SystemState;

    /// <summary>
    /// Number of destination floors which the access mask applies to, from the bottom upwards (ascending floor numbers).
    /// </summary>
    public ushort NumberOfFloors;

    /// <summary>
    /// Generic.
    /// Allowed landing calls per floor.
    /// (Maximum 256 floors)
    /// bit 4 - srAllowed
    /// bit 3 - sfAllowed
    /// bit 2 - UNUSED
    /// bit 1 - drAllowed
    /// bit 0 - dfAllowed
    /// </summary>
    public List<uint> AccessMasks;

    /// <summary>
    /// Takes the caller's list as is when it is a List&lt;uint&gt;, so later changes through
    /// SetFloorAccess also change that list.
    /// </summary>
    public CopGlobalDefaultAccessMask(VeldadexSystemState state, IEnumerable<uint> floorMasks)
      : base(AppMsgType.CopGlobalDefaultMask, VeldadexAppId.AccessControl, VeldadexMessageType.AccessControl)
    {
      SystemState = state;
      NumberOfFloors = 0;
      AccessMasks = null;

      if (floorMasks != null)
      {
        // Reuses the list instance instead of copying it; other sequences are materialised once so
        // the count and the stored masks agree.
        var masks = floorMasks as List<uint> ?? floorMasks.ToList();
        NumberOfFloors = (ushort)masks.Count();
        AccessMasks = masks;
      }
    }

    /// <summary>
    /// Floor numbers are 1-based; zero or negative does nothing, and a higher floor grows the list
    /// with zero masks (nothing allowed) up to that floor.
    /// </summary>
    public void SetFloorAccess(int floorNo, bool sfAllowed, bool srAllowed, bool dfAllowed, bool drAllowed)
    {
      if (floorNo > 0)
      {
        if (floorNo > NumberOfFloors)
        {
          // Masks left null at construction start as a new list here.
          (AccessMasks ??= new List<uint>()).AddRange(Enumerable.Repeat(0U, floorNo - NumberOfFloors));
          NumberOfFloors = (ushort)floorNo;
        }

        AccessMasks[floorNo - 1] = (uint)((srAllowed ? 1 << 4 : 0) |
                                          (sfAllowed ? 1 << 3 : 0) |
                                          (drAllowed ? 1 << 1 : 0) |
                                          (dfAllowed ? 1 << 0 : 0));
      }
    }

    public override uint Size()
    {
      // Header of 4 bytes (state, pad, floor count) plus 4 bytes per mask, e.g. 10 floors give 44
      // bytes.
      return (uint)(4 + (AccessMasks?.Count ?? 0) * 4);
    }

    public override byte[] ToByteArray()
    {
      var result = new List<byte>();
      result.Add((byte)SystemState);
      // Pad byte so the floor count starts at offset 2.
      result.Add((byte)0);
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
