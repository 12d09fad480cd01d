using System.Collections.Generic;
using System.Linq;

namespace Veldadex.Messages
{
    // CopSpecificDefaultAccessMask - message data for a car call specific default access mask (Specific Elevator)
    public class CopSpecificDefaultAccessMask : VeldadexDataMessage
    {
        /// <summary>
        /// Fields are public and writable, so NumberOfFloors and AccessMasks.Count can drift apart
        /// if either is set directly.
        /// </summary>
        public VeldadexSystemState SystemState;
        public byte ElevatorId;
        public byte GroupId;
        public ushort NumberOfFloors;
        public List<uint> AccessMasks;

        /// <summary>
        /// Car call specific default floor access message (for applying to a specific elevator)
        /// </summary>
        /// <param name="state">The system state when applied - Normal or Off</param>
        /// <param name="elevId">Elevator Id to which access mask is to apply</param>
        /// <param name="groupId">Group Id to which access mask is to apply</param>
        /// <param name="floorMasks">Floor by floor bit masks for Source/Destination - Rear/Front allowed or disallowed - 0th entry corresponds to floor #1</param>
        public CopSpecificDefaultAccessMask(VeldadexSystemState state, byte elevId, byte groupId, IEnumerable<uint> floorMasks) : base(AppMsgType.CopDefaultMask)
        {
            SystemState = state;
            ElevatorId = elevId;
            GroupId = groupId;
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
        /// Unlike the global masks, this never grows the list; a floor beyond NumberOfFloors, or
        /// floor 0, is silently ignored.
        /// </summary>
        public void SetFloorAccess(int floorNo, bool sfAllowed, bool srAllowed, bool dfAllowed, bool drAllowed)
        {
            // With no masks given, NumberOfFloors is 0, so every call is ignored and AccessMasks
            // stays null.
            if (floorNo > 0 && floorNo <= NumberOfFloors)
            {
                // Entries are a bitmask (32 bit entry for each floor) - applying source/destination - front/rear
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
        public override uint Size() => (uint)(6 + (AccessMasks?.Count ?? 0) * 4);

        /// <summary>
        /// Convert to byte array
        /// </summary>
        /// <returns>Byte serialized object</returns>
        public override byte[] ToByteArray()
        {
            // Body layout: state, reserved, elevator id, group id, 2-byte floor count, then 4
            // bytes per floor, giving 6 + 4n bytes as in Size.
            var byteCollection = new List<byte>();
            byteCollection.Add((byte)SystemState);
            byteCollection.Add(0);  //reserved
            byteCollection.Add(ElevatorId);
            byteCollection.Add(GroupId);
            byteCollection.Add(NumberOfFloors);
            if (AccessMasks != null)
                foreach (var access in AccessMasks)
                    byteCollection.Add(access);
            return byteCollection.ToArray();
        }
    }
}
