using System.Collections.Generic;
using System.Linq;

namespace Veldadex.Messages
{
    // CopGlobalDefaultAccessMask - message data for a car call global default access mask (System/All Elevators)
    public class CopGlobalDefaultAccessMask : VeldadexDataMessage
    {
        /// <summary>
        /// Fields are public and writable, so NumberOfFloors and AccessMasks.Count can drift apart
        /// if either is set directly.
        /// </summary>
        public VeldadexSystemState SystemState;
        public ushort NumberOfFloors;
        public List<uint> AccessMasks;

        /// <summary>
        /// Car call global default floor access message (for applying to all elevators)
        /// </summary>
        /// <param name="state">The system state when applied - Normal or Off</param>
        /// <param name="floorMasks">Floor by floor bit masks for Source/Destination - Rear/Front allowed or disallowed - 0th entry corresponds to floor #1</param>
        public CopGlobalDefaultAccessMask(VeldadexSystemState state, IEnumerable<uint> floorMasks) : base(AppMsgType.CopGlobalDefaultMask)
        {
            SystemState = state;
            NumberOfFloors = 0;
            AccessMasks = null;

            if (floorMasks != null)
            {
                // A List passed in is kept by reference, not copied, so later changes by the
                // caller or by SetFloorAccess affect both sides.
                var floorList = (floorMasks as List<uint>) ?? floorMasks.ToList();
                NumberOfFloors = (ushort)floorList.Count();
                AccessMasks = floorList;
            }
        }

        /// <summary>
        /// Floor numbers are 1-based; zero or negative is ignored. A floor past the end grows the
        /// list with zero masks, e.g. floor 5 on a 3-floor list adds two entries.
        /// </summary>
        public void SetFloorAccess(int floorNo, bool sfAllowed, bool srAllowed, bool dfAllowed, bool drAllowed)
        {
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
            // Body layout: state byte, reserved byte, 2-byte floor count, then 4 bytes per floor,
            // giving 4 + 4n bytes as in Size.
            var byteCollection = new List<byte>();
            byteCollection.Add((byte)SystemState);
            byteCollection.Add(0);  //reserved
            byteCollection.Add(NumberOfFloors);
            if (AccessMasks != null)
                foreach (var access in AccessMasks)
                    byteCollection.Add(access);
            return byteCollection.ToArray();
        }
    }
}
