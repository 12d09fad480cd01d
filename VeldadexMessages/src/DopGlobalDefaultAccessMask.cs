using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Veldadex.Messages
{
    /// <summary>
    /// Default floor-access masks for all destination operating panels; both encoded and decoded
    /// here.
    /// </summary>
    public class DopGlobalDefaultAccessMask : VeldadexDataMessage
    {
        public VeldadexSystemState SystemState;
        public ushort NumberOfFloors;
        public List<uint> AccessMasks;

        /// <summary>
        /// Dop global default floor access message (for applying to all dops)
        /// </summary>
        /// <param name="state">The system state when applied - Normal or Off</param>
        /// <param name="floorMasks">Floor by floor bit masks for Source/Destination - Rear/Front allowed or disallowed - 0th entry corresponds to floor #1</param>
        public DopGlobalDefaultAccessMask(VeldadexSystemState state, IEnumerable<uint> floorMasks) : base(AppMsgType.DopGlobalDefaultMask)
        {
            // Fields are public and writable, so NumberOfFloors and AccessMasks.Count can drift
            // apart if either is set directly.
            NumberOfFloors = 0;
            SystemState = state;
            AccessMasks = null;

            if (floorMasks != null)
            {
                // A List passed in is kept by reference, not copied, so later changes affect both
                // sides.
                var floorList = (floorMasks as List<uint>) ?? floorMasks.ToList();
                NumberOfFloors = (ushort)floorList.Count();
                AccessMasks = floorList;
            }
        }

        /// <summary>
        /// Decode a buffer into a dop data message
        /// </summary>
        /// <param name="buffer">Received buffer</param>
        /// <param name="offset">Optional offset into buffer - default is offset into data of request header (20 bytes)</param>
        public DopGlobalDefaultAccessMask(byte[] buffer, int offset = 20) : base(AppMsgType.DopGlobalDefaultMask)
        {
            SystemState = (VeldadexSystemState)buffer[offset];
            // Byte offset + 1 is the reserved byte and is skipped.
            NumberOfFloors = BitConverter.ToUInt16(buffer, offset + 2);
            AccessMasks = new List<uint>();
            // A floor count larger than the buffer still yields that many entries, padded with
            // zero masks, so the list length always equals NumberOfFloors.
            for (var i = 0; i < NumberOfFloors; i++)
            {
                var maskOffset = offset + 4 + i * 4;
                // For example, with offset 20 and 2 floors the buffer must be at least 32 bytes; a
                // shorter one logs a message and adds 0 per missing floor.
                if (buffer.Length >= maskOffset + 4)
                    AccessMasks.Add(BitConverter.ToUInt32(buffer, maskOffset));
                else
                {
                    Console.WriteLine("Error Decoding DopGlobalDefaultAccessMask - Floor count doesn't match buffer size");
                    AccessMasks.Add(0);
                }
            }
        }

        /// <summary>
        /// Apply floor-by-floor access 
        /// </summary>
        /// <param name="floorNo">Floor number</param>
        /// <param name="sfAllowed">Source Front Allowe</param>
        /// <param name="srAllowed">Source Rear Allowed</param>
        /// <param name="dfAllowed">Destination Front Allowed</param>
        /// <param name="drAllowed">Destination Rear Allowed</param>
        public void SetFloorAccess(int floorNo, bool sfAllowed, bool srAllowed, bool dfAllowed, bool drAllowed)
        {
            // Floor numbers are 1-based; zero or negative is ignored. A floor past the end grows
            // the list with zero masks up to that floor.
            if (floorNo > 0)
            {
                if (AccessMasks == null)
                    AccessMasks = new List<uint>();

                // Allow for the widest possible array of floorMasksd - add empty entries up to the index we are adding (if required)
                if (floorNo > NumberOfFloors)
                {
                    // This assumes AccessMasks.Count equals NumberOfFloors; if they differ, the
                    // indexer below can go out of range.
                    (AccessMasks ??= new List<uint>()).AddRange(Enumerable.Repeat(0U, floorNo - NumberOfFloors));
                    NumberOfFloors = (ushort)floorNo;
                }

                // 32 bit corresponds to the source/destination - rear/front in the LSBs
                AccessMasks[floorNo-1] = (uint)((srAllowed ? (int)VeldadexFloorSides.SourceRear : 0) |
                                                (sfAllowed ? (int)VeldadexFloorSides.SourceFront : 0) |
                                                (drAllowed ? (int)VeldadexFloorSides.DestinationRear : 0) | 
                                                (dfAllowed ? (int)VeldadexFloorSides.DestinationFront : 0));
            }
        }

        /// <summary>
        /// Message size
        /// </summary>
        /// <returns>Message body size</returns>
        public override uint Size() => (uint)(4 + (AccessMasks?.Count ?? 0) * 4);

        /// <summary>
        /// Convert to byte array
        /// </summary>
        /// <returns>Byte serialized object</returns>
        public override byte[] ToByteArray()
        {
            // Body layout: state, reserved, 2-byte count, then 4 bytes per floor, the same layout
            // the buffer constructor reads.
            var byteCollection = new List<byte>();
            byteCollection.Add((byte)SystemState);
            byteCollection.Add(0);  //reserved
            byteCollection.Add(NumberOfFloors);
            if (AccessMasks != null)
                foreach (var access in AccessMasks)
                    byteCollection.Add(access);
            return byteCollection.ToArray();
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append($"State: {SystemState.ToString()}, Floors: {NumberOfFloors}\r\n");

            var floorAccess = new List<string>();
            // Indexes AccessMasks by NumberOfFloors, so it relies on the list being at least that
            // long and not null.
            for (int i = 0; i < NumberOfFloors; i++)
            {
                floorAccess.Clear();
                floorAccess.Add((AccessMasks[i] & 1) == 1 ? "DF" : "");
                floorAccess.Add((AccessMasks[i] & 2) == 2 ? "DR" : "");
                floorAccess.Add((AccessMasks[i] & 8) == 8 ? "SF" : "");
                floorAccess.Add((AccessMasks[i] & 0x10) == 0x10 ? "SR" : "");
                sb.Append($"\t\t\t\t\tFloor: {i + 1}\t{ListToString(floorAccess)}\r\n");
            }

            return sb.ToString();
        }
    }
}
