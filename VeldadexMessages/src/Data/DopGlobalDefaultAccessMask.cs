/*
 * Holds default access masks for all DOPs, one 32-bit mask per floor counted from floor 1 upward.
 * Masks come from the caller, from a received buffer, or are set floor by floor with
 * SetFloorAccess, which grows the list as needed. NumberOfFloors is kept equal to the list's count
 * so that ToByteArray, Size and ToString agree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Veldadex.Messages.Enums;
using Veldadex.Messages.Extensions;

namespace Veldadex.Messages.Data
{
  public class DopGlobalDefaultAccessMask : VeldadexDataMessage
  {
    public VeldadexSystemState SystemState;
    public ushort NumberOfFloors;
    public List<uint> AccessMasks;

    /// <summary>
    /// Default access masks for all DOP's defined in mProtocol, regardless of floor.
    /// </summary>
    public DopGlobalDefaultAccessMask(VeldadexSystemState state, IEnumerable<uint> floorMasks = null)
      : base(AppMsgType.DopGlobalDefaultMask, VeldadexAppId.AccessControl, VeldadexMessageType.AccessControl)
    {
      NumberOfFloors = 0;
      SystemState = state;
      AccessMasks = null;

      if (floorMasks != null)
      {
        // A List<uint> argument is kept as is rather than copied, so later changes to it,
        // including those made by SetFloorAccess, are shared with the caller.
        var masks = floorMasks as List<uint> ?? floorMasks.ToList();
        NumberOfFloors = (ushort)masks.Count();
        AccessMasks = masks;
      }
    }

    /// <summary>
    /// Layout from offset (20 by default): SystemState at 0, a byte skipped at 1, NumberOfFloors at
    /// 2–3, then NumberOfFloors masks of four bytes each from offset + 4.
    /// </summary>
    public DopGlobalDefaultAccessMask(byte[] buffer, int offset = 20)
      : base(AppMsgType.DopGlobalDefaultMask, VeldadexAppId.AccessControl, VeldadexMessageType.AccessControl)
    {
      SystemState = (VeldadexSystemState)buffer[offset];
      NumberOfFloors = System.BitConverter.ToUInt16(buffer, offset + 2);
      AccessMasks = new List<uint>();
      for (int i = 0; i < NumberOfFloors; i++)
        AccessMasks.Add(System.BitConverter.ToUInt32(buffer, offset + 4 + (i * sizeof(uint))));
    }

    /// <summary>
    /// floorNo is 1-based, and values of 0 or less are ignored. A floor beyond the list first adds
    /// zero masks: with 2 masks and floorNo 5, three zeros are appended, NumberOfFloors becomes 5
    /// and index 4 is written. The new mask replaces the old one rather than merging with it.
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

        AccessMasks[floorNo - 1] = (uint)((srAllowed ? (int)DopSides.SrcRear : 0) |
                                          (sfAllowed ? (int)DopSides.SrcFront : 0) |
                                          (drAllowed ? (int)DopSides.DstRear : 0) |
                                          (dfAllowed ? (int)DopSides.DstFront : 0));
      }
    }

    public override uint Size()
    {
      // Four header bytes plus four per mask, so three floors give 16 bytes.
      return (uint)(4 + (AccessMasks?.Count ?? 0) * 4);
    }

    public override byte[] ToByteArray()
    {
      var result = new List<byte>();
      result.Add((byte)SystemState);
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

    public override string ToString()
    {
      StringBuilder builder = new StringBuilder();
      builder.Append(string.Format("State: {0}, Floors: {1}\r\n", SystemState.ToString(), NumberOfFloors));
      List<string> sides = new List<string>();
      for (int i = 0; i < NumberOfFloors; i++)
      {
        sides.Clear();
        sides.Add(((AccessMasks[i] & (byte)DopSides.DstFront) == (byte)DopSides.DstFront) ? "DF" : "");
        sides.Add(((AccessMasks[i] & (byte)DopSides.DstRear) == (byte)DopSides.DstRear) ? "DR" : "");
        sides.Add(((AccessMasks[i] & (byte)DopSides.SrcFront) == (byte)DopSides.SrcFront) ? "SF" : "");
        sides.Add(((AccessMasks[i] & (byte)DopSides.SrcRear) == (byte)DopSides.SrcRear) ? "SR" : "");
        builder.Append(string.Format("\t\t\t\t\tFloor: {0}\t{1}\r\n", (i + 1), ListToString(sides)));
      }
      return builder.ToString();
    }
  }
}
