/*
 * Holds default access masks for one DOP, named by DopId and DopFloorId, with one 32-bit mask per
 * floor from floor 1 upward. It works like the global variant with a longer header. It has the
 * same SetFloorAccess growth rule and shares a List<uint> passed to the constructor in the same
 * way. NumberOfFloors is kept equal to the mask count so the serializer and ToString stay in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Veldadex.Messages.Enums;
using Veldadex.Messages.Extensions;

namespace Veldadex.Messages.Data
{
  public class DopSpecificDefaultAccessMask : VeldadexDataMessage
  {
    public VeldadexSystemState SystemState;
    public byte DopId;
    public ushort DopFloorId;
    public ushort NumberOfFloors;
    public List<uint> AccessMasks;
    /// <summary>
    /// Default access masks for a specific DOPs.
    /// </summary>
    public DopSpecificDefaultAccessMask(VeldadexSystemState state, byte dopId, ushort dopFloorId, IEnumerable<uint> floorMasks = null)
      : base(AppMsgType.DopDefaultMask, VeldadexAppId.AccessControl, VeldadexMessageType.AccessControl)
    {
      SystemState = state;
      DopId = dopId;
      DopFloorId = dopFloorId;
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
    /// Layout from offset (20 by default): SystemState at 0, a byte skipped at 1, DopId at 2,
    /// DopFloorId at 3–4, NumberOfFloors at 5–6, then four-byte masks from offset + 7.
    /// </summary>
    public DopSpecificDefaultAccessMask(byte[] buffer, int offset = 20)
      : base(AppMsgType.DopDefaultMask, VeldadexAppId.AccessControl, VeldadexMessageType.AccessControl)
    {
      SystemState = (VeldadexSystemState)buffer[offset];
      DopId = buffer[offset + 2];
      DopFloorId = System.BitConverter.ToUInt16(buffer, offset + 3);
      NumberOfFloors = System.BitConverter.ToUInt16(buffer, offset + 5);
      AccessMasks = new List<uint>();
      for (int i = 0; i < NumberOfFloors; i++)
        AccessMasks.Add(System.BitConverter.ToUInt32(buffer, offset + 7 + (i * sizeof(uint))));
    }

    /// <summary>
    /// Floors are 1-based, and 0 or less is ignored. Asking for floor 4 on a two-floor list appends
    /// two zero masks, raises NumberOfFloors to 4 and writes index 3. Each call overwrites the
    /// floor's whole mask.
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
      // Seven header bytes plus four per mask, so two floors give 15 bytes.
      return (uint)(7 + (AccessMasks?.Count ?? 0) * 4);
    }

    public override byte[] ToByteArray()
    {
      var result = new List<byte>();
      result.Add((byte)SystemState);
      // This zero fills the byte that the buffer constructor skips at offset + 1.
      result.Add((byte)0);
      result.Add(DopId);
      result.Add(DopFloorId);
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
      builder.Append(string.Format("State: {0}, Floor: {1} Dop: {2}, No. Of Floors: {3}\r\n",
        SystemState.ToString(), DopFloorId, DopId, NumberOfFloors));
      // Only the destination flags DF and DR are printed for each floor, even when source bits are
      // set in the mask.
      List<string> sides = new List<string>();
      for (int i = 0; i < NumberOfFloors; i++)
      {
        sides.Clear();
        sides.Add(((AccessMasks[i] & (byte)DopSides.DstFront) == (byte)DopSides.DstFront) ? "DF" : "");
        sides.Add(((AccessMasks[i] & (byte)DopSides.DstRear) == (byte)DopSides.DstRear) ? "DR" : "");
        builder.Append(string.Format("\t\t\t\t\tFloor: {0}\t{1}\r\n", (i + 1), ListToString(sides)));
      }
      return builder.ToString();
    }
  }
}
