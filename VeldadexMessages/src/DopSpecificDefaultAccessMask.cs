using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Veldadex.Messages
{
    /// <summary>
    /// Default floor-access masks for one destination operating panel, named by panel id and floor
    /// id.
    /// </summary>
    public class DopSpecificDefaultAccessMask : VeldadexDataMessage
    {
        public VeldadexSystemState SystemState;
        public byte DopId;
        public ushort DopFloorId;
        public ushort NumberOfFloors;
        public List<uint> AccessMasks;

        /// <summary>
        /// Creation of DopSpecificDefaultAccessMask
        /// </summary>
        public DopSpecificDefaultAccessMask(VeldadexSystemState state, byte dopId, ushort dopFloorId, IEnumerable<uint> floorMasks) : base(AppMsgType.DopDefaultMask)
        {
            // Fields are public and writable, so NumberOfFloors and AccessMasks.Count can drift
            // apart if either is set directly.
            SystemState = state;
            DopId = dopId;
            DopFloorId = dopFloorId;
            NumberOfFloors = 0;
            AccessMasks = null;

            if (floorMasks != null)
            {
                // A List passed in is kept by reference, not copied.
                var floorList = (floorMasks as List<uint>) ?? floorMasks.ToList();
                NumberOfFloors = (ushort)floorList.Count();
                AccessMasks = floorList;
            }
        }

        /// <summary>
        /// Deserialization of the data message from buffer
        /// </summary>
        /// <param name="offset">Optional offset into buffer - default is offset into data of request header (20 bytes)</param>
        public DopSpecificDefaultAccessMask(byte[] buffer, int offset = 20) : base(AppMsgType.DopDefaultMask)
        {
            SystemState = (VeldadexSystemState)buffer[offset];
            // Byte offset + 1 is the reserved byte and is skipped.
            DopId = buffer[offset + 2];
            DopFloorId = BitConverter.ToUInt16(buffer, offset + 3);
            NumberOfFloors = BitConverter.ToUInt16(buffer, offset + 5);
            AccessMasks = new List<uint>();
            for (var i = 0; i < NumberOfFloors; i++)
            {
                // The masks start 7 bytes in, after state, reserved, panel id, 2-byte floor id and
                // 2-byte count.
                var maskOffset = offset + 7 + i * 4;
                // A short buffer logs a message and pads with 0, so the list length always equals
                // NumberOfFloors.
                if (buffer.Length >= maskOffset + 4)
                    AccessMasks.Add(BitConverter.ToUInt32(buffer, maskOffset));
                else
                {
                    Console.WriteLine("Error Decoding DopSpecificDefaultAccessMask - Floor count doesn't match buffer size");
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
            // Floor numbers are 1-based; zero or negative is ignored, and a floor past the end
            // grows the list with zero masks.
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
        public override uint Size() => (uint)(7 + (AccessMasks?.Count ?? 0) * 4);

        /// <summary>
        /// Convert to byte array
        /// </summary>
        /// <returns>Byte serialized object</returns>
        public override byte[] ToByteArray()
        {
            // Produces 7 + 4n bytes, matching Size and the buffer constructor.
            var byteCollection = new List<byte>();
            byteCollection.Add((byte)SystemState);
            byteCollection.Add(0);  //reserved
            byteCollection.Add(DopId);
            byteCollection.Add(DopFloorId);
            byteCollection.Add(NumberOfFloors);
            if (AccessMasks != null)
                foreach (var access in AccessMasks)
                    byteCollection.Add(access);
            return byteCollection.ToArray();
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append($"State: {SystemState.ToString()}, Floor: {DopFloorId} Dop: {DopId}, No. Of Floors: {NumberOfFloors}\r\n");

            var floorAccess = new List<string>();
            // Only the destination bits are shown; the source bits are left out of this text.
            for (int i = 0; i < NumberOfFloors; i++)
            {
                floorAccess.Clear();
                floorAccess.Add((AccessMasks[i] & 1) == 1 ? "DF" : "");
                floorAccess.Add((AccessMasks[i] & 2) == 2 ? "DR" : "");
                sb.Append($"\t\t\t\t\tFloor: {i + 1}\t{ListToString(floorAccess)}\r\n");
            }

            return sb.ToString();
        }
    }
}
